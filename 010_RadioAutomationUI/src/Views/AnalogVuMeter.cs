/*
 * Draws an analog VU meter: a cream face, a scale arc that turns red toward the top, dB tick
 * labels, a "VU" caption, an optional label and a needle. Setting Level clamps the value to 0..1
 * and moves the stored needle part of the way toward it, then requests a redraw. OnRender maps
 * every scale fraction to a point on a circle whose pivot sits below the control, so the scale
 * bows upward.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace RadioAutomation.UI.Views;

public sealed class AnalogVuMeter : FrameworkElement
{
    // Sweep covers roughly -20..+3 dB; red starts near 0 dB VU.
    private const double SweepDegrees = 110;
    /// <summary>
    /// Fraction of the sweep where the red arc begins; the 0 dB tick uses the same value.
    /// </summary>
    private const double RedStart = 0.88;

    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(nameof(Level), typeof(double), typeof(AnalogVuMeter),
            new PropertyMetadata(0d, OnLevelChanged));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(AnalogVuMeter),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Level { get => (double)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }
    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    private double _needle;
    /// <summary>
    /// Share of the remaining distance the needle covers on each Level change.
    /// </summary>
    private const double NeedleBallistics = 0.45;

    // Clamps the value into 0..1 where 1 is the right end of the scale.
    private static double ToFraction(double linear) => Math.Clamp(linear, 0, 1);

    private static void OnLevelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var m = (AnalogVuMeter)d;
        var target = ToFraction((double)e.NewValue);
        // The needle only moves when Level changes. Example: needle 0.2 and new Level 0.8 gives
        // 0.2 + 0.6 × 0.45 = 0.47.
        m._needle += (target - m._needle) * NeedleBallistics;
        // Level's metadata does not set AffectsRender, so the redraw is requested here.
        m.InvalidateVisual();
    }

    /// <summary>
    /// Each entry is a scale mark in dB and its position as a fraction of the sweep.
    /// </summary>
    private static readonly (int Db, double Fraction)[] Ticks =
    {
        (-20, 0.0), (-10, 0.34), (-5, 0.58), (0, RedStart), (3, 1.0),
    };

    /// <summary>
    /// These are frozen and static, so every meter instance shares them.
    /// </summary>
    private static readonly Brush Face = Frozen(233, 226, 200);
    private static readonly Brush Ink = Frozen(34, 34, 34);
    private static readonly Brush RedInk = Frozen(198, 40, 40);
    private static readonly Pen NeedlePen = FrozenPen(Frozen(17, 17, 17), 1.6);
    private static readonly Pen TickPen = FrozenPen(Ink, 1);
    private static readonly Pen RedTickPen = FrozenPen(RedInk, 1.4);
    private static readonly Pen ArcPen = FrozenPen(Ink, 1.2);
    private static readonly Pen RedArcPen = FrozenPen(RedInk, 3);

    private static Brush Frozen(byte r, byte g, byte b) { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
    private static Pen FrozenPen(Brush brush, double thickness) { var p = new Pen(brush, thickness); p.Freeze(); return p; }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Nothing is drawn before layout gives the control a size.
        if (w <= 0 || h <= 0) return;

        dc.DrawRoundedRectangle(Face, new Pen(Frozen(85, 85, 85), 1), new Rect(0.5, 0.5, w - 1, h - 1), 3, 3);

        // The pivot lies 0.28·h below the bottom edge and the radius is 1.12·h, so the arc peaks
        // about 0.16·h below the top.
        Point pivot = new(w / 2d, h + h * 0.28);
        double radius = h * 1.12;

        Point At(double fraction, double r)
        {
            // -90° points straight up on screen. Fraction 0 gives -145° (upper left), 0.5 gives
            // -90° and 1 gives -35° (upper right).
            double angle = (-SweepDegrees / 2 + fraction * SweepDegrees - 90) * Math.PI / 180d;
            return new Point(pivot.X + r * Math.Cos(angle), pivot.Y + r * Math.Sin(angle));
        }

        DrawArc(dc, ArcPen, At, 0, RedStart, radius);
        DrawArc(dc, RedArcPen, At, RedStart, 1, radius);

        var face = new Typeface("Segoe UI");
        foreach (var (db, fr) in Ticks)
        {
            // The 0 and +3 marks use the red pen and red text.
            bool red = db >= 0;
            dc.DrawLine(red ? RedTickPen : TickPen, At(fr, radius - 5), At(fr, radius + 2));
            // Positive values get an explicit "+", so 3 prints as "+3". Negative values already
            // carry "-".
            var ft = new FormattedText(db > 0 ? "+" + db : db.ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, 8,
                red ? RedInk : Ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            var p = At(fr, radius - 14);
            dc.DrawText(ft, new Point(p.X - ft.Width / 2, p.Y - ft.Height / 2));
        }

        var vu = new FormattedText("VU", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Black, FontStretches.Normal),
            10, Ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(vu, new Point(w / 2 - vu.Width / 2, h * 0.52));

        if (!string.IsNullOrEmpty(Label))
        {
            var label = new FormattedText(Label, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9, Ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(label, new Point(5, h - label.Height - 2));
        }

        // The needle starts at 35% of the radius, inside the face. The clip hides any part that
        // would fall outside the border.
        dc.PushClip(new RectangleGeometry(new Rect(1, 1, w - 2, h - 2)));
        dc.DrawLine(NeedlePen, At(_needle, radius * 0.35), At(_needle, radius + 2));
        dc.Pop();
    }

    private static void DrawArc(DrawingContext dc, Pen pen, Func<double, double, Point> at, double from, double to, double radius)
    {
        // Skips an empty or reversed span, such as a red start of 1.
        if (to <= from) return;
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(at(from, radius), false, false);
            // A clockwise sweep from the lower fraction to the higher one follows the scale left
            // to right. The small-arc flag is false, which suits the 110° sweep.
            c.ArcTo(at(to, radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }
}
