using System.Windows;
using System.Windows.Controls;
using RadioAutomation.UI.ViewModels;

namespace RadioAutomation.UI.Views;

/// <summary>Procura áudios pelo nome dentro da pasta do explorador (e subpastas), para ouvir ou pôr na lista.</summary>
public sealed class FolderSearchWindow : Window
{
    private readonly string _root;
    private readonly Func<IEnumerable<string>, Task> _insert;
    private readonly Action<string, string> _preview;
    private readonly TextBox _query;
    private readonly ListBox _results;
    private readonly TextBlock _status;

    public FolderSearchWindow(string root, Func<IEnumerable<string>, Task> insert, Action<string, string> preview)
    {
        _root = root;
        _insert = insert;
        _preview = preview;
        Title = "Procurar na pasta — " + root;
        Width = 720;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SourceInitialized += (_, _) => DarkTitleBarHelper.Apply(this);

        _query = new TextBox { MinWidth = 360 };
        var search = new Button { Content = "Procurar", IsDefault = true, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
        search.Click += async (_, _) => await SearchAsync();
        _results = new ListBox { SelectionMode = SelectionMode.Extended, Margin = new Thickness(0, 8, 0, 8) };
        _results.MouseDoubleClick += async (_, _) => await InsertSelectedAsync();
        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        var add = new Button { Content = "Pôr na lista", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 8, 0) };
        add.Click += async (_, _) => await InsertSelectedAsync();
        var listen = new Button { Content = "Pré-escuta", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 8, 0) };
        listen.Click += (_, _) =>
        {
            if (_results.SelectedItem is string path) _preview(path, Path.GetFileNameWithoutExtension(path));
        };
        var close = new Button { Content = "Fechar", IsCancel = true, MinWidth = 90 };
        close.Click += (_, _) => Close();

        var top = new StackPanel { Orientation = Orientation.Horizontal };
        top.Children.Add(_query);
        top.Children.Add(search);
        var bottom = new DockPanel();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(add);
        buttons.Children.Add(listen);
        buttons.Children.Add(close);
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        bottom.Children.Add(_status);

        var dock = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        dock.Children.Add(top);
        dock.Children.Add(bottom);
        dock.Children.Add(_results);
        Content = dock;
        Loaded += (_, _) => _query.Focus();
    }

    private async Task SearchAsync()
    {
        var text = _query.Text.Trim();
        if (text.Length == 0 || !Directory.Exists(_root))
        {
            _status.Text = Directory.Exists(_root) ? "Digite parte do nome." : "A pasta do explorador não existe.";
            return;
        }
        _status.Text = "Procurando…";
        var root = _root;
        var found = await Task.Run(() => Directory
            .EnumerateFiles(root, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Where(f => DashboardViewModel.AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())
                        && Path.GetFileNameWithoutExtension(f).Contains(text, StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
            .Take(1000)
            .ToList());
        _results.ItemsSource = found;
        _status.Text = $"{found.Count} arquivo(s).";
    }

    private async Task InsertSelectedAsync()
    {
        var paths = _results.SelectedItems.OfType<string>().ToList();
        if (paths.Count == 0) return;
        await _insert(paths);
        _status.Text = $"{paths.Count} arquivo(s) posto(s) na lista.";
    }
}
