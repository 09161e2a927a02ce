/*
 * Gives the announcer a larger reading window that works on the same news panel as the console.
 * The constructor copies the panel's feeds, headlines, body text and status, then subscribes to
 * the panel's FeedLoaded event. Feed changes and refreshes are sent back to the panel, and the
 * window repaints when the panel raises FeedLoaded. On close, the window unsubscribes and writes
 * the edited body back to the panel. Saved texts are plain .txt files in one data folder, listed
 * newest first, and both this window and the panel refresh their lists after each save or delete.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RadioAutomation.Infrastructure;
using RadioAutomation.Scheduler;

namespace RadioAutomation.UI.Views;

/// <summary>
/// Janela ampliada para o locutor ler notícias com conforto. Usa o MESMO painel e o MESMO
/// <see cref="NewsPanel"/> do console (o RSS é um só) — fonte maior, lista fixa, contador de
/// caracteres e fechar com Esc.
/// </summary>
public partial class NewsReaderWindow : Window
{
    /// <summary>
    /// Recomputed on each access from the application data directory; RefreshSavedList and
    /// Save_Click create it before use.
    /// </summary>
    private static string Folder
        => System.IO.Path.Combine(RadioAutomation.Infrastructure.AppPaths.DataDirectory, "noticias");

    /// <summary>
    /// Holds the single open reader window; the Closed handler sets it back to null, so OpenFor can
    /// build a fresh one afterwards.
    /// </summary>
    public static NewsReaderWindow? Current { get; private set; }

    /// <summary>Abre uma janela só (reaproveita a já aberta). O locutor assume o editor.</summary>
    public static void OpenFor(NewsPanel panel)
    {
        // A visible window is only brought to front, so a second call never opens a second reader.
        if (Current is { IsVisible: true })
        {
            Current.Activate();
            return;
        }
        // The owner is whatever window hosts the panel, so the reader stays tied to the console
        // window.
        var owner = Window.GetWindow(panel);
        Current = new NewsReaderWindow(panel) { Owner = owner };
        Current.Show();
    }

    private readonly NewsPanel _panel;
    private List<NewsItem> _items = new();
    private int _fontSize = 17;

    private NewsReaderWindow(NewsPanel panel)
    {
        InitializeComponent();
        _panel = panel;

        // The feed source is assigned before SelectedItem so the selected feed can be matched
        // inside that source.
        FeedBox.ItemsSource = panel.FeedSource;
        FeedBox.SelectedItem = panel.SelectedFeed;
        Body.Text = panel.BodyText;
        FeedStatus.Text = panel.FeedStatusText;
        UpdateHeadlines(panel.Items, panel.SelectedHeadlineIndex);
        RefreshSavedList();
        UpdateCharCount();

        Body.TextChanged += (_, _) => UpdateCharCount();
        // Unsubscribed in Closed below, so the panel stops calling into a closed window.
        panel.FeedLoaded += OnPanelFeedLoaded;
        Closed += (_, _) =>
        {
            panel.FeedLoaded -= OnPanelFeedLoaded;
            // Hands edits made here back to the console editor before Current is cleared.
            panel.BodyText = Body.Text;
            Current = null;
        };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    /// <summary>O RSS chegou pelo console (que dirige a rolagem/anúncio de fundo) — repinta a janela.</summary>
    private void OnPanelFeedLoaded(System.Collections.IEnumerable newFeedSource, int selectedFeedIndex,
        List<NewsItem> items, string status) =>
        Dispatcher.Invoke(() =>
        {
            // Replacing _items keeps the list that Headline_SelectionChanged indexes in step with
            // the headline strings built below.
            _items = items;
            FeedBox.ItemsSource = newFeedSource;
            // The panel's feed index is applied only if it falls inside the new list; -1 or a
            // too-large index leaves the selection as it is.
            if (selectedFeedIndex >= 0 && FeedBox.Items.Count > selectedFeedIndex) FeedBox.SelectedIndex = selectedFeedIndex;
            // Each line reads like "05/03 14:30  ·  Title". A feed item with no publish date shows
            // "--/-- --:--" instead.
            HeadlineList.ItemsSource = items.Select(i => $"{i.Published?.ToString("dd/MM HH:mm") ?? "--/-- --:--"}  ·  {i.Title}").ToList();
            FeedStatus.Text = status;
        });

    private void UpdateHeadlines(List<NewsItem> items, int selectedIndex)
    {
        _items = items;
        HeadlineList.ItemsSource = items
            .Select(i => $"{i.Published?.ToString("dd/MM HH:mm") ?? "--/-- --:--"}  ·  {i.Title}").ToList();
        // A headline index restored from the panel is applied only when it is in range, so an
        // empty list keeps no selection.
        if (selectedIndex >= 0 && selectedIndex < HeadlineList.Items.Count)
            HeadlineList.SelectedIndex = selectedIndex;
    }

    private void UpdateCharCount()
    {
        var n = Body.Text.Length;
        // An empty body shows nothing rather than "0 caracteres"; "Bom dia" shows "7 caracteres".
        CharCount.Text = n == 0 ? string.Empty : $"{n} caracteres";
    }

    // --- RSS --------------------------------------------------------------------------------

    /// <summary>Trocou de fonte — pede a notícia ao serviço (é ele que conhece a URL da fonte).</summary>
    private async void Feed_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FeedBox.SelectedItem is not NewsFeed feed) return;
        // The panel fetches the feed, and the result comes back through OnPanelFeedLoaded rather
        // than from this call.
        await _panel.LoadFeedForWindowAsync(feed);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        FeedStatus.Text = "Buscando notícias...";
        // The status text is set before the await so it shows while the fetch runs; the selected
        // feed may be null here.
        await _panel.LoadFeedForWindowAsync(FeedBox.SelectedItem as NewsFeed);
    }

    private void Headline_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var i = HeadlineList.SelectedIndex;
        // Guards against SelectedIndex -1 and against a headline list that has just been swapped
        // for a shorter one.
        if (i >= 0 && i < _items.Count)
        {
            Body.Text = _items[i].ToReadingText();
            TitleLabel.Text = _items[i].Title;
        }
    }

    // --- Editor -------------------------------------------------------------------------------

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.Clipboard.ContainsText())
        {
            var text = Body.Text;
            // Existing text is kept and the clipboard text is appended after a blank line; an
            // empty body simply receives the clipboard text.
            Body.Text = (text.Length > 0 ? text + Environment.NewLine + Environment.NewLine : string.Empty)
                        + System.Windows.Clipboard.GetText();
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        Body.Clear();
        TitleLabel.Text = string.Empty;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only text is not saved.
        if (string.IsNullOrWhiteSpace(Body.Text)) return;
        System.IO.Directory.CreateDirectory(Folder);
        // The name carries a timestamp to the second, and RefreshSavedList sorts on it so newer
        // files come first.
        var path = System.IO.Path.Combine(Folder, $"noticia-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        File.WriteAllText(path, Body.Text);
        // The panel's saved list is refreshed too, so the console shows the new file.
        _panel.RefreshSavedExternal();
        RefreshSavedList();
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        Body.Clear();
        TitleLabel.Text = string.Empty;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void FontSmaller_Click(object sender, RoutedEventArgs e)
    {
        // Starting from 17, steps of 2 give 15, 13, 11, then 9, where the check stops further
        // shrinking.
        if (_fontSize <= 10) return;
        _fontSize -= 2;
        Body.FontSize = _fontSize;
        FontSizeLabel.Content = _fontSize.ToString();
    }

    private void FontBigger_Click(object sender, RoutedEventArgs e)
    {
        // Going up from 17 gives 19 through 31, then 33, where the check stops further growth.
        if (_fontSize >= 32) return;
        _fontSize += 2;
        Body.FontSize = _fontSize;
        FontSizeLabel.Content = _fontSize.ToString();
    }

    // --- Salvas -------------------------------------------------------------------------------

    private void Saved_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Each list item's Tag holds its file path. A file removed from disk since the last
        // listing is skipped silently.
        if (SavedList.SelectedItem is ListBoxItem item && item.Tag is string path
            && File.Exists(path))
            Body.Text = File.ReadAllText(path);
    }

    private void Saved_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete) return;
        if (SavedList.SelectedItem is not ListBoxItem item || item.Tag is not string path) return;
        if (MessageBox.Show(this, "Apagar esta notícia guardada?", "Notícias",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // A failed delete is ignored, and the list is rebuilt from what is actually on disk.
        try { File.Delete(path); } catch (IOException) { }
        RefreshSavedList();
        _panel.RefreshSavedExternal();
    }

    private void RefreshSavedList()
    {
        try
        {
            System.IO.Directory.CreateDirectory(Folder);
            SavedList.Items.Clear();
            // Sorting descending on the full path puts the newest files first, because their names
            // share a prefix and differ only by timestamp.
            foreach (var path in System.IO.Directory.EnumerateFiles(Folder, "*.txt")
                                         .OrderByDescending(f => f))
            {
                // The label uses the first non-blank line, trimmed; a file with only blank lines
                // shows "(vazia)".
                var firstLine = File.ReadLines(path).FirstOrDefault(l => l.Trim().Length > 0)?.Trim()
                                ?? "(vazia)";
                // Labels longer than 55 characters are cut to 55 characters plus an ellipsis.
                if (firstLine.Length > 55) firstLine = firstLine[..55] + "…";
                SavedList.Items.Add(new ListBoxItem
                {
                    Content = $"{File.GetLastWriteTime(path):dd/MM HH:mm}  ·  {firstLine}",
                    Tag = path,
                });
            }
        }
        catch (IOException) { }
    }
}
