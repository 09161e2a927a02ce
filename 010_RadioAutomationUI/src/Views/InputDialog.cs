using System.Windows;
using System.Windows.Controls;

namespace RadioAutomation.UI.Views;

/// <summary>Caixa de texto com OK/Cancelar.</summary>
public static class InputDialog
{
    /// <summary>Devolve o texto digitado, ou null se o operador cancelou.</summary>
    public static string? Ask(Window? owner, string title, string label, string initial)
    {
        var box = new TextBox { Text = initial ?? string.Empty, Margin = new Thickness(0, 6, 0, 14), MinWidth = 360 };
        var row = Buttons(out var ok);

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
        panel.Children.Add(box);
        panel.Children.Add(row);

        var window = Shell(owner, title, panel);
        window.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        ok.Click += (_, _) => window.DialogResult = true;

        return window.ShowDialog() == true ? box.Text : null;
    }

    /// <summary>The window around a short question: sized to its content, centred on its owner.</summary>
    internal static Window Shell(Window? owner, string title, UIElement content)
    {
        var window = new Window
        {
            Title = title,
            Content = content,
            Owner = owner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        window.SourceInitialized += (_, _) => DarkTitleBarHelper.Apply(window);
        return window;
    }

    /// <summary>The OK/Cancel row under a question; OK is the default button, Cancel closes.</summary>
    internal static StackPanel Buttons(out Button ok, string okText = "OK")
    {
        ok = new Button { Content = okText, IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        row.Children.Add(ok);
        row.Children.Add(new Button { Content = "Cancelar", IsCancel = true, MinWidth = 90 });
        return row;
    }
}
