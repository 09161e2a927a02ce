/*
 * Shows a note's title and text in a fixed 420×300 yellow window that stays on top and stays out
 * of the taskbar. The text wraps inside a scroll viewer at size 18.
 */
using System.Windows;
using System.Windows.Media;

namespace RadioAutomation.UI.Views;

/// <summary>Janelinha de bilhete.</summary>
public sealed class PostItWindow : Window
{
    public PostItWindow(string title, string text)
    {
        Title = title;
        Width = 420;
        Height = 300;
        Topmost = true;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(255, 241, 118));
        Content = new System.Windows.Controls.ScrollViewer
        {
            Padding = new Thickness(14),
            Content = new System.Windows.Controls.TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 18,
                Foreground = Brushes.Black,
            },
        };
        // Applied at SourceInitialized, the first point at which the window has a native handle.
        SourceInitialized += (_, _) => DarkTitleBarHelper.Apply(this);
    }
}
