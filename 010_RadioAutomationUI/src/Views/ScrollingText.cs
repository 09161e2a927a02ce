/*
 * Shows text scrolling right to left in a loop inside a clipped border by animating a translate
 * transform on a TextBlock held in a Canvas. A change of text or speed, a resize, or loading the
 * control calls Restart, which rebuilds the animation from measured sizes unless nothing
 * meaningful has changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RadioAutomation.UI.Views;

/// <summary>
/// Texto rolando da direita para a esquerda, em laço. Anima um
/// TranslateTransform; recomeça quando o texto muda ou a largura muda bastante.
/// A borda (Padding, CornerRadius, Width/Height) é do XAML normal.
/// </summary>
public sealed class ScrollingText : Border
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(ScrollingText),
            new PropertyMetadata(string.Empty, static (d, _) => ((ScrollingText)d).Restart()));

    public static readonly DependencyProperty PixelsPerSecondProperty =
        DependencyProperty.Register(nameof(PixelsPerSecond), typeof(double), typeof(ScrollingText),
            new PropertyMetadata(55.0, static (d, _) => ((ScrollingText)d).Restart()));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public double PixelsPerSecond
    {
        get => (double)GetValue(PixelsPerSecondProperty);
        set => SetValue(PixelsPerSecondProperty, value);
    }

    private readonly Canvas _canvas = new();
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.NoWrap };
    private readonly TranslateTransform _shift = new();
    private string _lastText = string.Empty;
    private double _lastWidth;

    public ScrollingText()
    {
        // Clipping hides the text while it is off the right or left edge.
        ClipToBounds = true;
        _text.RenderTransform = _shift;
        _canvas.Children.Add(_text);
        Child = _canvas;
        SizeChanged += (_, _) => Restart();
        Loaded += (_, _) => Restart();
    }

    private void Restart()
    {
        var text = Text ?? string.Empty;
        // Resizes under 40 pixels with the same text leave a running animation alone, so small
        // layout shifts don't snap the text back to the start.
        if (text == _lastText && Math.Abs(ActualWidth - _lastWidth) < 40 && _shift.HasAnimatedProperties)
            return;   // só a mesma mensagem: deixa o movimento passar
        _lastText = text;
        _lastWidth = ActualWidth;

        _text.Text = text;
        _text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var textWidth = _text.DesiredSize.Width;
        var viewWidth = ActualWidth;
        if (viewWidth <= 0 || textWidth <= 0)
        {
            // Ainda sem tamanho: espera o SizeChanged reiniciar tudo.
            _shift.BeginAnimation(TranslateTransform.XProperty, null);
            return;
        }

        Canvas.SetTop(_text,
            Math.Max(0, (ActualHeight - _text.DesiredSize.Height) / 2));

        // Keeps the speed at 10 pixels per second or more, so a zero or negative value can't stall
        // the text or reverse it.
        var speed = Math.Max(10, PixelsPerSecond);
        // Runs from just past the right edge until the text's end leaves the left edge. For
        // example, a 300-pixel view and 500-pixel text at 55 pixels per second take 800 / 55,
        // about 14.5 seconds, per loop.
        var animation = new DoubleAnimation(viewWidth, -textWidth,
            TimeSpan.FromSeconds((viewWidth + textWidth) / speed))
        {
            RepeatBehavior = RepeatBehavior.Forever,
        };
        _shift.BeginAnimation(TranslateTransform.XProperty, animation);
    }
}
