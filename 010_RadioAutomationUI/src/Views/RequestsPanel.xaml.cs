/*
 * Keeps the station's list of song, message and prayer requests: it loads them from a JSON file on
 * start, saves after every change, and shows one line per request, newest first. A 15-second timer
 * and the link button both pull remote requests through PollAsync, which a flag stops from running
 * twice at once. New remote items are stored unseen, saved, and then acknowledged so the app stops
 * sending them. The list box rows are built in the same order as _requests, so every handler turns
 * the selected index straight into a request.
 */
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Input;
using RadioAutomation.Scheduler;
using RadioAutomation.UI.ViewModels;

namespace RadioAutomation.UI.Views;

/// <summary>
/// Painel de pedidos de música. Os pedidos chegam do app da rádio (conferido
/// a cada 15 segundos) ou são anotados à mão aqui mesmo.
/// </summary>
public partial class RequestsPanel : UserControl
{
    private static string FilePath =>
        Path.Combine(Infrastructure.AppPaths.DataDirectory, "pedidos.json");

    /// <summary>
    /// Records are immutable, so marking a request seen replaces it in the list with a copy. A
    /// RemoteId of zero marks a request typed in here.
    /// </summary>
    public sealed record SongRequest(
        string Listener,
        string Song,
        string Message,
        DateTime At,
        /// <summary>Código no Mídia Rádio Studio (0 = pedido anotado à mão).</summary>
        int RemoteId = 0,
        /// <summary>"music" ou "prayer".</summary>
        string Type = "music",
        string City = "",
        string Phone = "",
        /// <summary>Já visto pelo operador?</summary>
        bool Seen = true)
    {
        /// <summary>
        /// Empty parts drop out. For example, a music request at 14:05 with no listener, no song
        /// and the message "oi" shows as "14:05  (só recado)  — oi".
        /// </summary>
        public string Display =>
            $"{At:HH:mm}  {(Type == "prayer" ? "🙏 " : "")}" +
            $"{(Listener.Length > 0 ? Listener + (City.Length > 0 ? " (" + City + ")" : "") + " · " : "")}" +
            $"{(Song.Length > 0 ? Song : Type == "prayer" ? "(oração)" : "(só recado)")}" +
            $"{(Message.Length > 0 ? "  — " + Message : "")}" +
            $"{(Phone.Length > 0 ? "  · " + Phone : "")}";
    }

    /// <summary>
    /// Index 0 is the newest request. The list box rows follow this order exactly.
    /// </summary>
    private readonly List<SongRequest> _requests = [];
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
        { Interval = TimeSpan.FromSeconds(15) };

    public RequestsPanel()
    {
        InitializeComponent();
        // Load runs before anything can subscribe, so its UnreadChanged call reaches no handler
        // yet.
        Load();
        _link = StudioLinkStore.Load();
        ShowLinkState();
        _timer.Tick += async (_, _) => await PollAsync();
        _timer.Start();
        // Polls once right away instead of waiting for the first 15-second tick.
        _ = PollAsync();
    }

    private StudioLink? _link;
    /// <summary>
    /// True while a fetch is in flight, so a timer tick can't overlap a poll started by the link
    /// button.
    /// </summary>
    private bool _polling;

    /// <summary>Quantos pedidos ainda não foram vistos.</summary>
    public int Unread => _requests.Count(r => !r.Seen);
    public event Action<int>? UnreadChanged;

    private DashboardViewModel? Vm => DataContext as DashboardViewModel;

    private void Load()
    {
        try
        {
            _requests.Clear();
            if (File.Exists(FilePath))
            {
                // A file that reads as JSON null leaves the list empty. On an I/O or JSON error
                // the list also stays empty, because it was cleared first and AddRange never runs.
                _requests.AddRange(JsonSerializer.Deserialize<List<SongRequest>>(
                    File.ReadAllText(FilePath)) ?? []);
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
        }
        Refresh();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Infrastructure.AppPaths.DataDirectory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_requests));
        }
        catch (IOException)
        {
        }
    }

    private void Refresh()
    {
        RequestList.ItemsSource = null;
        // One string per request in list order, which keeps SelectedIndex equal to the index in
        // _requests.
        RequestList.ItemsSource = _requests
            .Select(r => (r.Seen ? "" : "● NOVO  ") + r.Display).ToList();
        UnreadChanged?.Invoke(Unread);
    }

    /// <summary>Marca tudo como visto.</summary>
    public void MarkSeen()
    {
        // Nothing is unseen, so this skips a save and a redraw that would change nothing.
        if (_requests.All(r => r.Seen)) return;
        for (var i = 0; i < _requests.Count; i++)
        {
            if (!_requests[i].Seen) _requests[i] = _requests[i] with { Seen = true };
        }
        Save();
        Refresh();
    }

    private void ShowLinkState(string? extra = null)
    {
        LinkStatus.Text = (_link is null
            ? "Não ligado ao app da rádio — pedidos só digitados aqui."
            : "Ligado ao app da rádio · confere a cada 15 segundos.")
            + (extra is null ? "" : " " + extra);
        CodeBox.Text = _link is null ? string.Empty : "Código salvo ✔ (cole outro para trocar)";
        LinkExpander.IsExpanded = _link is null;
    }

    private async void Link_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A code that fails to parse leaves the current link and the saved code as they were.
        var link = StudioLinkService.ParseCode(CodeBox.Text);
        if (link is null)
        {
            LinkStatus.Text = "Esse código não é válido. Copie de novo no painel (Pedidos › Ligar ao Mídia Rádio Studio).";
            return;
        }
        try
        {
            // The result is thrown away. The fetch only proves the code works before it replaces
            // the stored link.
            await StudioLinkService.FetchRequestsAsync(link);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LinkStatus.Text = "O código foi recusado ou o painel não respondeu. Gere um novo código no painel e tente de novo.";
            return;
        }
        _link = link;
        StudioLinkStore.Save(StudioLinkService.MakeCode(link));
        ShowLinkState("Pronto!");
        // Pulls waiting requests at once instead of waiting for the next tick.
        await PollAsync();
    }

    private void Unlink_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _link = null;
        StudioLinkStore.Save(null);
        CodeBox.Clear();
        ShowLinkState();
    }

    /// <summary>Confere o painel do app e puxa pedidos novos.</summary>
    private async Task PollAsync()
    {
        // Works on a local copy, so an unlink during the await doesn't swap the link in the middle
        // of the call.
        var link = _link;
        if (link is null || _polling) return;
        _polling = true;
        try
        {
            var all = await StudioLinkService.FetchRequestsAsync(link);
            // Skips every request whose Id is already held as a RemoteId. Sorting by ascending Id
            // and inserting each one at index 0 puts the highest Id on top: ids 7 and 9 end up as
            // 9, 7.
            var fresh = all
                .Where(r => _requests.All(x => x.RemoteId != r.Id))
                .OrderBy(r => r.Id)
                .ToList();
            if (fresh.Count == 0) return;

            foreach (var r in fresh)
                _requests.Insert(0, new SongRequest(r.Name, r.Song, r.Text, r.At, r.Id, r.Type, r.City, r.Phone, Seen: false));
            // Saved before the acknowledgement. If the ack fails, the requests are still kept, and
            // the RemoteId check stops them being added twice on a later poll.
            Save();
            Refresh();
            // Confirma no painel para não chegar de novo.
            await StudioLinkService.AckAsync(link, fresh.Select(r => r.Id));
            System.Media.SystemSounds.Asterisk.Play();
            StatusText.Text = fresh.Count == 1
                ? "Chegou 1 pedido novo."
                : $"Chegaram {fresh.Count} pedidos novos.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or System.Text.Json.JsonException)
        {
            // The error only shows in the status line. The timer keeps polling.
            ShowLinkState("Sem conexão com o painel agora; tentando de novo.");
        }
        finally
        {
            _polling = false;
        }
    }

    private void Add_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A name alone is not enough: a song or a message is required.
        if (SongBox.Text.Trim().Length == 0 && MessageBox.Text.Trim().Length == 0)
        {
            StatusText.Text = "Digite a música ou o recado.";
            return;
        }
        _requests.Insert(0, new SongRequest(
            Listener: ListenerBox.Text.Trim(),
            Song: SongBox.Text.Trim(),
            Message: MessageBox.Text.Trim(),
            At: DateTime.Now));
        ListenerBox.Clear();
        SongBox.Clear();
        MessageBox.Clear();
        Save();
        Refresh();
        StatusText.Text = "Pedido adicionado.";
    }

    private async void Done_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var index = RequestList.SelectedIndex;
        if (index < 0 || index >= _requests.Count) return;
        var req = _requests[index];
        // The request is removed and saved before the listener is notified, so a failed notice
        // does not bring it back.
        _requests.RemoveAt(index);
        Save();
        Refresh();

        // Atendido no ar: avisa o ouvinte (se marcou e o pedido veio do app
        // da rádio).
        if (req.RemoteId > 0 && _link is { } link && NotifyListener.IsChecked == true)
        {
            try
            {
                var text = req.Type == "prayer"
                    ? "Recebemos seu pedido de oração. Estamos com você!"
                    : "Seu pedido foi atendido! Obrigado por ouvir a rádio.";
                await StudioLinkService.AckAsync(link, new[] { req.RemoteId }, text);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                StatusText.Text = "Concluído aqui, mas não consegui avisar o ouvinte (sem conexão).";
            }
        }
    }

    private void Request_DoubleClick(object sender, MouseButtonEventArgs e) => Play_Click(sender, e);

    /// <summary>
    /// Botão "Tocar no ar": procura a música do pedido nas pastas de músicas
    /// e vinhetas e a põe na lista.
    /// </summary>
    private void Play_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var index = RequestList.SelectedIndex;
        // Does nothing when no request is selected or no dashboard view model is attached.
        if (index < 0 || index >= _requests.Count || Vm is not { } vm) return;
        var wanted = _requests[index].Song;
        if (wanted.Length == 0)
        {
            StatusText.Text = "Esse pedido é só um recado (sem música).";
            return;
        }

        string[] audio = [".mp3", ".wav", ".wma", ".flac", ".ogg", ".m4a", ".aac"];
        string? found = null;
        // Searches Musicas before Vinhetas and stops at the first folder with a match.
        foreach (var folder in new[] { "Musicas", "Vinhetas" })
        {
            var dir = RadioAutomation.Core.Models.MediaFolders.PathOf(folder);
            if (!Directory.Exists(dir)) continue;
            // The first audio file, by lowercased extension, whose name without extension contains
            // the requested text, ignoring case under the current culture. Folders it can't read
            // are skipped.
            found = Directory.EnumerateFiles(dir, "*", new EnumerationOptions
                    { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Where(f => audio.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f)
                    .Contains(wanted, StringComparison.CurrentCultureIgnoreCase));
            if (found != null) break;
        }
        if (found is null)
        {
            StatusText.Text = "Não achei essa música nas pastas. Procure na aba Músicas e arraste para a lista.";
            return;
        }
        // Not awaited: the status line says the file was queued without waiting for the insert to
        // finish.
        _ = vm.InsertDroppedPathsAsync([found], null);
        StatusText.Text = "Na lista: " + Path.GetFileName(found);
    }
}
