using System.Windows;
using System.Windows.Controls;

namespace RadioAutomation.UI.Views;

/// <summary>Perguntas curtas dos comandos da lista: um número numa faixa, ou uma escolha numa lista.</summary>
public static class ListDialogs
{
    /// <summary>Pede um número entre <paramref name="min"/> e <paramref name="max"/>; null se cancelou.</summary>
    public static int? AskNumber(Window? owner, string title, string label, int initial, int min, int max)
    {
        while (true)
        {
            var text = InputDialog.Ask(owner, title, label, initial.ToString());
            if (text is null) return null;
            if (int.TryParse(text.Trim(), out var value) && value >= min && value <= max) return value;
            MessageBox.Show(owner, $"Digite um número de {min} a {max}.", title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Mostra as opções numa lista; devolve o índice escolhido ou null se cancelou.</summary>
    public static int? Choose(Window? owner, string title, string label, IList<string> items, string okText)
    {
        var list = new ListBox { ItemsSource = items, Height = 260, MinWidth = 380, Margin = new Thickness(0, 6, 0, 14) };
        if (items.Count > 0) list.SelectedIndex = 0;
        var row = InputDialog.Buttons(out var ok, okText);

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(list);
        panel.Children.Add(row);

        var window = InputDialog.Shell(owner, title, panel);
        ok.Click += (_, _) => { if (list.SelectedIndex >= 0) window.DialogResult = true; };
        list.MouseDoubleClick += (_, _) => { if (list.SelectedIndex >= 0) window.DialogResult = true; };

        return window.ShowDialog() == true ? list.SelectedIndex : null;
    }
}
