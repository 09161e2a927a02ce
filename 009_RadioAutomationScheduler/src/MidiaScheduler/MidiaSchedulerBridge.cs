using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Core.Models.MidiaScheduler;
using RadioAutomation.Data.MidiaScheduler;
using Serilog;

namespace RadioAutomation.Scheduler.MidiaScheduler;

/// <summary>
/// Ligação do Studio com o Mídia Scheduler pela pasta de troca: em AUTO, a grade do dia
/// (grade_AAAA-MM-DD.json) abastece a lista do ar; sem grade, toca a pasta de emergência do
/// piloto automático (piloto.json). Grava o status do Studio (status.json) e a execução do dia
/// (tocadas_AAAA-MM-DD.csv).
/// </summary>
public sealed class MidiaSchedulerBridge : IDisposable
{
    public const string EnabledKey = "midiascheduler.enabled";
    public const string ExchangeFolderKey = "midiascheduler.exchange_folder";

    /// <summary>O Studio confere a pasta de troca (grade nova, piloto) e dá sinal de vida neste ritmo.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);
    /// <summary>A lista do ar fica abastecida até esta antecedência.</summary>
    private static readonly TimeSpan FillAhead = TimeSpan.FromMinutes(15);

    private static readonly string[] AudioExtensions = { ".mp3", ".wav", ".wma", ".flac", ".ogg", ".m4a", ".aac" };

    private readonly MsExchangeStore _exchange;
    private readonly ISettingsStore _settings;
    private readonly IPlaylistRepository _playlists;
    private readonly IAudioEngine _engine;
    private readonly ITrackImportService _import;
    private readonly Random _random = new();
    private readonly object _lock = new();

    private DateTime _lastCheck = DateTime.MinValue;
    private MsGradeFile? _grade;
    private MsAutopilotFile? _autopilot;
    /// <summary>Início do último item da grade já posto na lista.</summary>
    private DateTime? _queuedThrough;
    private readonly Dictionary<string, string> _importedGrades = new();
    private readonly List<string> _errors = new();
    private readonly List<string> _missingFiles = new();
    private readonly LinkedList<string> _recentAutopilotFiles = new();

    /// <summary>Item da lista → linha da grade, para anotar o que tocou.</summary>
    private readonly Dictionary<int, (string Folder, DateOnly Date, int Seq, string FilePath)> _gradeItems = new();

    internal Func<DateTime> Clock { get; set; } = () => DateTime.Now;

    public MidiaSchedulerBridge(MsExchangeStore exchange, ISettingsStore settings, IPlaylistRepository playlists,
        IAudioEngine engine, ITrackImportService import)
    {
        _exchange = exchange;
        _settings = settings;
        _playlists = playlists;
        _engine = engine;
        _import = import;
        _engine.TrackStarted += OnTrackStarted;
    }

    public async Task<bool> IsEnabledAsync() => await _settings.GetAsync(EnabledKey) == "1";

    public Task SetEnabledAsync(bool enabled) => _settings.SetAsync(EnabledKey, enabled ? "1" : "0");

    public async Task<string> GetExchangeFolderAsync() => await _settings.GetAsync(ExchangeFolderKey) ?? string.Empty;

    public async Task SetExchangeFolderAsync(string folder)
    {
        await _settings.SetAsync(ExchangeFolderKey, folder.Trim());
        // Outra pasta: a próxima passada lê tudo de novo.
        _lastCheck = DateTime.MinValue;
    }

    /// <summary>
    /// Uma passada do agendador. Desligado ou sem pasta de troca, a programação própria continua.
    /// Com grade do dia ou piloto automático, a lista do ar é abastecida por eles (em AUTO, quando
    /// <paramref name="fillDue"/>) e a programação própria fica parada.
    /// </summary>
    public async Task<MidiaSchedulerTickResult> TickAsync(bool autoMode, bool fillDue)
    {
        if (!await IsEnabledAsync()) return new MidiaSchedulerTickResult(0, true);
        var folder = await GetExchangeFolderAsync();
        if (string.IsNullOrWhiteSpace(folder)) return new MidiaSchedulerTickResult(0, true);

        var now = Clock();
        var checkDue = now - _lastCheck >= CheckInterval;
        if (checkDue)
        {
            _lastCheck = now;
            await ReadFolderAsync(folder, now);
        }

        var autopilotFolder = _grade is null ? FirstUsableFolder(_autopilot) : null;
        int added = 0;
        if (autoMode && fillDue && (_grade is not null || autopilotFolder is not null))
            added = _grade is not null
                ? await FillFromGradeAsync(folder, _grade, now)
                : await FillFromFolderAsync(autopilotFolder!);

        if (checkDue) await WriteStatusAsync(folder, autoMode);
        return new MidiaSchedulerTickResult(added, _grade is null && autopilotFolder is null);
    }

    /// <summary>Lê a grade de hoje e, sem ela, o piloto automático.</summary>
    private async Task ReadFolderAsync(string folder, DateTime now)
    {
        var today = DateOnly.FromDateTime(now);
        try
        {
            _grade = await _exchange.ReadGradeAsync(folder, today);
            if (_grade is not null)
                _importedGrades[today.ToString("yyyy-MM-dd")] = _grade.Revision;
        }
        catch (MsExchangeException ex)
        {
            _grade = null;
            AddError(ex.Message);
        }

        try
        {
            _autopilot = _grade is null ? await _exchange.ReadAutopilotAsync(folder) : null;
        }
        catch (MsExchangeException ex)
        {
            _autopilot = null;
            AddError(ex.Message);
        }
    }

    /// <summary>Sinal de vida do Studio: o que toca, as grades lidas, os erros e os arquivos que faltam.</summary>
    private async Task WriteStatusAsync(string folder, bool autoMode)
    {
        var onAir = _engine.OnAir;
        try
        {
            await _exchange.WriteStatusAsync(folder, new MsStudioStatus
            {
                Station = Environment.MachineName,
                OnAir = autoMode && _engine.IsPlaying,
                NowPlaying = onAir is null ? null
                    : string.IsNullOrWhiteSpace(onAir.Artist) ? onAir.Title : $"{onAir.Artist} - {onAir.Title}",
                ImportedGrades = new Dictionary<string, string>(_importedGrades),
                Errors = _errors.ToList(),
                MissingFiles = _missingFiles.ToList()
            });
        }
        catch (MsExchangeException ex)
        {
            Log.Warning("Mídia Scheduler: {Message}", ex.Message);
        }
    }

    /// <summary>Põe na lista do ar os itens da grade que começam até <see cref="FillAhead"/> à frente.</summary>
    private async Task<int> FillFromGradeAsync(string folder, MsGradeFile grade, DateTime now)
    {
        var playlist = await _playlists.GetOrCreateOnAirPlaylistAsync();
        // Primeira passada (o programa acabou de abrir): as linhas da grade que já estão na lista do ar
        // contam como postas e, quando tocarem, vão para a execução do dia.
        if (_queuedThrough is null)
            foreach (var item in await _playlists.GetItemsAsync(playlist.Id))
                if (grade.Items.FirstOrDefault(i => i.Start == item.PlannedStart
                        && (i.Kind == MsGradeEntryKind.HoraCerta || i.FilePath == item.Track?.FilePath)) is { } row)
                {
                    _queuedThrough = _queuedThrough > row.Start ? _queuedThrough : row.Start;
                    if (item.Status == PlaylistItemStatus.Pending)
                        lock (_lock) _gradeItems[item.Id] = (folder, grade.Date, row.Seq, row.FilePath);
                }

        // Primeira passada: o que já terminou fica de fora; depois, segue de onde parou.
        var due = grade.Items
            .Where(i => _queuedThrough is { } through
                ? i.Start > through
                : i.Start.AddMilliseconds(i.DurationMs) > now)
            .Where(i => i.Start <= now + FillAhead)
            .ToList();
        if (due.Count == 0) return 0;

        int added = 0;
        foreach (var entry in due)
        {
            _queuedThrough = entry.Start;
            // A time check in the grid has no file: the studio says the time with its own command.
            var timeCheck = entry.Kind == MsGradeEntryKind.HoraCerta;
            var track = !timeCheck && File.Exists(entry.FilePath) ? await _import.ImportFileAsync(entry.FilePath) : null;
            if (track is null && !timeCheck)
            {
                if (!_missingFiles.Contains(entry.FilePath)) _missingFiles.Add(entry.FilePath);
                AddError($"Arquivo não encontrado: {entry.FilePath}");
                await AppendPlayedAsync(folder, new MsPlayedEntry
                {
                    PlayedAt = Clock(), GradeDate = grade.Date, Seq = entry.Seq,
                    Result = MsPlayedResult.Skipped, FilePath = entry.FilePath, Note = "arquivo não encontrado"
                });
                continue;
            }

            var item = new PlaylistItem
            {
                PlaylistId = playlist.Id,
                ItemType = timeCheck ? PlaylistItemType.Command : PlaylistItemType.Audio,
                TrackId = track?.Id,
                Track = track,
                CommandPayload = timeCheck ? ListCommandPayload.Build(new ListCommand(ListCommandKind.HoraCerta)) : null,
                PlannedStart = entry.Start
            };
            item.Id = await _playlists.AddItemAsync(item);
            lock (_lock) _gradeItems[item.Id] = (folder, grade.Date, entry.Seq, entry.FilePath);
            added++;
        }

        if (added > 0) _engine.SetQueue(await _playlists.GetItemsAsync(playlist.Id));
        return added;
    }

    /// <summary>Piloto automático: músicas sorteadas da pasta até a antecedência.</summary>
    private async Task<int> FillFromFolderAsync(string folder)
    {
        var playlist = await _playlists.GetOrCreateOnAirPlaylistAsync();
        var committed = (await _playlists.GetItemsAsync(playlist.Id))
            .Where(i => i.Status == PlaylistItemStatus.Pending)
            .Aggregate(TimeSpan.Zero, (sum, i) => sum + (i.Track?.Duration ?? TimeSpan.Zero));
        if (_engine.OnAir is { } onAir) committed += onAir.Remaining;

        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .ToList();
        int added = 0;
        for (int attempt = 0; committed < FillAhead && attempt < 30; attempt++)
        {
            // Não repete o que saiu há pouco, enquanto houver outro arquivo.
            var eligible = files.Where(f => !_recentAutopilotFiles.Contains(f)).ToList();
            if (eligible.Count == 0) eligible = files;
            var file = eligible[_random.Next(eligible.Count)];
            _recentAutopilotFiles.AddFirst(file);
            while (_recentAutopilotFiles.Count > Math.Max(1, files.Count / 2)) _recentAutopilotFiles.RemoveLast();

            var track = await _import.ImportFileAsync(file);
            if (track is null || track.DurationMs <= 0) continue;
            await _playlists.AddItemAsync(new PlaylistItem
            {
                PlaylistId = playlist.Id,
                ItemType = PlaylistItemType.Audio,
                TrackId = track.Id,
                Track = track
            });
            committed += track.Duration;
            added++;
        }

        if (added > 0) _engine.SetQueue(await _playlists.GetItemsAsync(playlist.Id));
        return added;
    }

    /// <summary>A primeira pasta do piloto que existe e tem áudio.</summary>
    private static string? FirstUsableFolder(MsAutopilotFile? autopilot)
        => autopilot?.Folders.FirstOrDefault(f => Directory.Exists(f)
            && Directory.EnumerateFiles(f, "*", SearchOption.AllDirectories)
                .Any(x => AudioExtensions.Contains(Path.GetExtension(x).ToLowerInvariant())));

    /// <summary>Item da grade começou a tocar: vai para a execução do dia.</summary>
    private void OnTrackStarted(object? sender, TrackStartedEventArgs e)
    {
        (string Folder, DateOnly Date, int Seq, string FilePath) line;
        lock (_lock)
        {
            if (e.Item.PlaylistItemId is not int itemId || !_gradeItems.Remove(itemId, out line)) return;
        }
        _ = AppendPlayedAsync(line.Folder, new MsPlayedEntry
        {
            PlayedAt = Clock(), GradeDate = line.Date, Seq = line.Seq,
            Result = MsPlayedResult.Played, FilePath = line.FilePath
        });
    }

    private async Task AppendPlayedAsync(string folder, MsPlayedEntry entry)
    {
        try { await _exchange.AppendPlayedAsync(folder, entry); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Mídia Scheduler: não consegui gravar a execução do dia");
        }
    }

    /// <summary>Guarda os últimos avisos para o status.</summary>
    private void AddError(string message)
    {
        _errors.Remove(message);
        _errors.Add(message);
        if (_errors.Count > 20) _errors.RemoveAt(0);
    }

    public void Dispose() => _engine.TrackStarted -= OnTrackStarted;
}
