using System.Windows;
using System.Windows.Controls;
using RadioAutomation.Core.Models;

namespace RadioAutomation.UI.Views;

/// <summary>Rádio da internet para pôr na lista: endereço, nome, por quantos minutos, e se guarda a estação.</summary>
public static class WebRadioDialog
{
    public sealed record Choice(string Name, string Url, int Minutes, bool SaveStation);

    public static Choice? Ask(Window? owner, List<StreamingSource> stations)
    {
        var stationBox = new ComboBox { ItemsSource = stations, DisplayMemberPath = nameof(StreamingSource.Name), Margin = new Thickness(0, 4, 0, 8) };
        var nameBox = new TextBox { Margin = new Thickness(0, 4, 0, 8), MinWidth = 380 };
        var urlBox = new TextBox { Margin = new Thickness(0, 4, 0, 8), Text = "http://" };
        var minutesBox = new TextBox { Margin = new Thickness(0, 4, 0, 8), Width = 80, HorizontalAlignment = HorizontalAlignment.Left, Text = "60" };
        var save = new CheckBox { Content = "Guardar esta rádio nas ligações", Margin = new Thickness(0, 0, 0, 14) };
        stationBox.SelectionChanged += (_, _) =>
        {
            if (stationBox.SelectedItem is StreamingSource s)
            {
                nameBox.Text = s.Name;
                urlBox.Text = s.Url;
            }
        };

        var row = InputDialog.Buttons(out var ok);

        var panel = new StackPanel { Margin = new Thickness(18) };
        if (stations.Count > 0)
        {
            panel.Children.Add(new TextBlock { Text = "Rádios guardadas" });
            panel.Children.Add(stationBox);
        }
        panel.Children.Add(new TextBlock { Text = "Nome" });
        panel.Children.Add(nameBox);
        panel.Children.Add(new TextBlock { Text = "Endereço do stream (http:// ou https://)" });
        panel.Children.Add(urlBox);
        panel.Children.Add(new TextBlock { Text = "Minutos no ar (1 a 720)" });
        panel.Children.Add(minutesBox);
        panel.Children.Add(save);
        panel.Children.Add(row);

        var window = InputDialog.Shell(owner, "Rádio da internet", panel);
        ok.Click += (_, _) =>
        {
            var url = urlBox.Text.Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                MessageBox.Show(window, "Digite o endereço começando com http:// ou https://.", "Rádio da internet");
                return;
            }
            if (!int.TryParse(minutesBox.Text.Trim(), out var m) || m < 1 || m > 720)
            {
                MessageBox.Show(window, "Digite os minutos, de 1 a 720.", "Rádio da internet");
                return;
            }
            window.DialogResult = true;
        };

        if (window.ShowDialog() != true) return null;
        var urlText = urlBox.Text.Trim();
        var name = string.IsNullOrWhiteSpace(nameBox.Text) ? new Uri(urlText).Host : nameBox.Text.Trim();
        return new Choice(name, urlText, int.Parse(minutesBox.Text.Trim()), save.IsChecked == true);
    }
}
