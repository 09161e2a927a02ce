using NAudio.Wave;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using Serilog;
using System.Text;

namespace RadioAutomation.Scheduler;

/// <summary>
/// Executa os comandos da lista. A cada segundo confere a faixa no ar; quando faltar 30 s, resolve o(s)
/// comando(s) que serão tocados logo em seguida e os trocam pelas faixas reais na fila do AudioEngine,
/// de modo que a execução e o tempo restante continuem funcionando normalmente. Também expande um comando
/// no instante em que ele é escolhido.
/// </summary>
public sealed class ListCommandService : IListCommandService, IDisposable
{
    private const double LookAheadSeconds = 30;
    /// <summary>Prefixo das linhas do .mrs reaproveitadas como comandos da lista (carregar/gravar).</summary>
    public const string CommandLinePrefix = "#MRS-CMD:";

    /// <summary>Quantas músicas da pasta da agenda ficam à frente na fila.</summary>
    private const int FolderMusicAhead = 3;

    private readonly IAudioEngine _engine;
    private readonly IPlaylistRepository _playlists;
    private readonly ITrackRepository _tracks;
    private readonly ITrackImportService _import;
    private readonly ISettingsStore _settings;
    private readonly ISeqListService _seqLists;
    private readonly ILineInputService _lineInput;
    private readonly IScheduler _scheduler;
    private readonly SchedulerEngine _schedulerEngine;
    private readonly string _commandsDirectory;
    private readonly Timer _timer;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile bool _busy;
    private Track? _shortSilence;
    private Track? _holdSilence;
    private readonly HashSet<int> _warnedEmpty = [];

    public bool DtmfEnabled { get; private set; }

    public event EventHandler? DtmfChanged;
    public event EventHandler? PlaylistModified;
    public event EventHandler<string>? Message;
    public event EventHandler<PostItRequestedEventArgs>? PostItRequested;

    public ListCommandService(IAudioEngine engine, IPlaylistRepository playlists, ITrackRepository tracks,
        ITrackImportService import, ISettingsStore settings, ISeqListService seqLists, ILineInputService lineInput,
        SchedulerEngine schedulerEngine, string commandsDirectory)
    {
        _engine = engine;
        _playlists = playlists;
        _tracks = tracks;
        _import = import;
        _settings = settings;
        _seqLists = seqLists;
        _lineInput = lineInput;
        _scheduler = schedulerEngine;
        _schedulerEngine = schedulerEngine;
        _commandsDirectory = commandsDirectory;

        // SchedulerEngine calls back into this service through these handlers. They are replaced
        // on every construction, so only the latest instance receives them.
        _schedulerEngine.ExpandCommandHandler = async itemId => await ExpandItemNowAsync(itemId);
        // The returned value only reports whether the file existed. It is true even when
        // LoadListAsync found nothing to load and left the list unchanged.
        _schedulerEngine.LoadListHandler = async path => { await LoadListAsync(path); return !string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path); };
        _schedulerEngine.PlayFolderHandler = PlayFolderAsync;
        _schedulerEngine.PickFolderTracksHandler = PickFolderTracksAsync;
        _engine.TrackStarted += OnTrackStarted;
        _engine.TrackEnded += OnTrackEnded;
        // The first tick comes one second after construction. After that it ticks every second
        // until Dispose.
        _timer = new Timer(OnTick, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <inheritdoc />
    public async Task<PlaylistItem> BuildItemAsync(ListCommand command, int playlistId)
    {
        var item = new PlaylistItem
        {
            PlaylistId = playlistId,
            ItemType = PlaylistItemType.ListCommand,
            CommandPayload = ListCommandPayload.Build(command)
        };
        // Comandos que não expandem em faixas precisam de um áudio-âncora. Sem âncora, o comando seria pulado.
        if (!ListCommandPayload.ExpandsToTracks(command.Kind))
        {
            // Hold-type commands get the 1500 ms anchor and all others the 250 ms one, so the
            // engine has something to play while the command runs.
            var silence = await GetSilenceAsync(IsHoldKind(command.Kind));
            item.TrackId = silence.Id;
            item.Track = silence;
        }
        return item;
    }

    /// <inheritdoc />
    public async Task<PlaylistItem> AddToListAsync(ListCommand command, int? afterItemId = null)
    {
        var playlist = await _playlists.GetOrCreateOnAirPlaylistAsync();
        var item = await BuildItemAsync(command, playlist.Id);
        item.Id = await _playlists.AddItemAsync(item);

        if (afterItemId != null)
        {
            // The new item is left out before inserting it again, so it appears exactly once. If
            // afterItemId is not in the list, the item goes to the end.
            var ids = (await _playlists.GetItemsAsync(playlist.Id))
                .Where(i => i.Id != item.Id).Select(i => i.Id).ToList();
            var at = ids.IndexOf(afterItemId.Value);
            ids.Insert(at >= 0 ? at + 1 : ids.Count, item.Id);
            await _playlists.ReorderAsync(playlist.Id, ids);
        }

        // The engine keeps its own queue, so it must be refreshed after every change to the list
        // or it will not see the new item.
        _engine.SetQueue(await _playlists.GetItemsAsync(playlist.Id));
        PlaylistModified?.Invoke(this, EventArgs.Empty);
        return item;
    }

    /// <summary>Comandos que usam a âncora longa de silêncio.</summary>
    private static bool IsHoldKind(ListCommandKind kind) => kind is ListCommandKind.PauseProgram or ListCommandKind.Hold
        or ListCommandKind.RelayInternet or ListCommandKind.Satellite or ListCommandKind.LoadList or ListCommandKind.LoadEvents;

    private async Task<Track> GetSilenceAsync(bool hold)
    {
        var cached = hold ? _holdSilence : _shortSilence;
        // The cached track is reused only while its file still exists. If the file was removed,
        // the WAV is written and imported again.
        if (cached != null && System.IO.File.Exists(cached.FilePath)) return cached;

        System.IO.Directory.CreateDirectory(_commandsDirectory);
        var name = hold ? "comando-1500ms.wav" : "comando-250ms.wav";
        var path = Path.Combine(_commandsDirectory, name);
        if (!System.IO.File.Exists(path)) WriteSilenceWav(path, hold ? 1500 : 250);

        // Fica oculto da biblioteca, como os jingles do agendador.
        var track = await _import.ImportFileAsync(path)
            ?? throw new InvalidOperationException("Não foi possível preparar o silêncio dos comandos da lista.");
        // Marking the track as system keeps the silence anchor out of the visible library.
        await _tracks.MarkSystemAsync(track.Id);
        if (hold) _holdSilence = track; else _shortSilence = track;
        return track;
    }

    /// <summary>Grava um WAV PCM curto (22.050 Hz, 16 bits, mono) só para o NAudio tocar silêncio.</summary>
    public static void WriteSilenceWav(string path, int milliseconds)
    {
        const int rate = 22050;
        // Multiplying before dividing keeps the integer rounding small. For 250 ms: 22050 × 250 /
        // 1000 = 5512 samples, × 2 bytes = 11024 data bytes. For 1500 ms: 33075 samples, or 66150
        // bytes. The factor 2 is one 16-bit mono sample.
        int dataBytes = rate * milliseconds / 1000 * 2;
        using var fs = System.IO.File.Create(path);
        using var w = new BinaryWriter(fs);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF chunk size counts everything after this field: the 4 bytes of "WAVE", the
        // 24-byte fmt chunk and the 8-byte data header (36 in all), plus the samples. It must
        // change whenever the header layout changes.
        w.Write(36 + dataBytes);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(rate);
        // Byte rate is the sample rate times the block align: 22050 × 2 = 44100 bytes per second
        // for 16-bit mono.
        w.Write(rate * 2);
        // Block align is channels × bytes per sample, so 1 × 2. This, the byte rate and the ×2 in
        // dataBytes must change together if the format changes.
        w.Write((short)2);
        w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(dataBytes);
        // All-zero PCM samples play as silence.
        w.Write(new byte[dataBytes]);
    }

    private void OnTick(object? state)
    {
        // _busy only skips ticks while an earlier look-ahead is still running. The real
        // serialization with the other list changes is done by _gate inside ExpandUpcomingAsync.
        if (_busy) return;
        var current = _engine.OnAir;
        // Commands are resolved only once the track on air has 30 s or less left. They are never
        // resolved while stopped or with nothing on air.
        if (!_engine.IsPlaying || current == null || current.Remaining.TotalSeconds > LookAheadSeconds) return;

        _busy = true;
        _ = Task.Run(async () =>
        {
            try { await ExpandUpcomingAsync(); }
            catch (Exception ex) { Log.Warning(ex, "Comandos da lista: erro ao resolver à frente"); }
            finally { _busy = false; }
        });
    }

    /// <summary>Tira o marcador de "tocando" de itens que não estão no ar.</summary>
    private async Task ClearStalePlayingAsync(int playlistId)
    {
        var onAirId = _engine.OnAir?.PlaylistItemId;
        var items = await _playlists.GetItemsAsync(playlistId);
        foreach (var stale in items.Where(i => i.Status == PlaylistItemStatus.Playing && i.Id != onAirId))
        {
            stale.Status = stale.ItemType == PlaylistItemType.ListCommand
                ? PlaylistItemStatus.Pending : PlaylistItemStatus.Played;
            await _playlists.UpdateItemAsync(stale);
        }
    }

    /// <summary>Prepara, ainda em silêncio, os comandos que vão tocar antes da primeira música.</summary>
    public async Task PrepareAsync()
    {
        try
        {
            // Sem áudio rodando, nada pode estar "Tocando": isso só sobra de uma sessão anterior fechada à força.
            if (!_engine.IsPlaying)
            {
                var playlistId = (await _playlists.GetOrCreateOnAirPlaylistAsync()).Id;
                await ClearStalePlayingAsync(playlistId);
            }
            await ExpandUpcomingAsync();
        }
        catch (Exception ex) { Log.Warning(ex, "Comandos da lista: erro ao preparar"); }
    }

    private async Task ExpandUpcomingAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // No máximo algumas rodadas, para resolver comandos encadeados sem travar o tempo real.
            for (int round = 0; round < 8; round++)
            {
                var playlist = await _playlists.GetOrCreateOnAirPlaylistAsync();
                var items = (await _playlists.GetItemsAsync(playlist.Id)).ToList();

                // Começa logo depois do item no ar ou, sem item no ar, no primeiro pendente.
                var currentId = _engine.OnAir?.PlaylistItemId;
                var current = currentId is { } id ? items.FindIndex(i => i.Id == id) : -1;
                // Start right after the item on air. If that item is not in the list, or nothing
                // is on air, start at the first pending item. Return when there is neither.
                int start = current >= 0 ? current + 1 : items.FindIndex(i => i.Status == PlaylistItemStatus.Pending);
                if (start < 0) return;

                PlaylistItem? target = null;
                ListCommand? command = null;
                // This stays true only when the scan reaches the end of the list without meeting a
                // real track. The television-mode search below depends on it.
                var nothingAhead = true;                 // só deixa passar para o que está no ar se o resto voltar vazio
                // Tempo até a linha examinada: o que resta do item no ar mais as faixas à frente dela.
                var ahead = _engine.OnAir?.Remaining ?? TimeSpan.Zero;

                for (int i = start; i < items.Count; i++)
                {
                    var item = items[i];
                    var c = item.ItemType == PlaylistItemType.ListCommand
                        ? ListCommandPayload.Parse(item.CommandPayload) : null;

                    // Only commands that expand into tracks and still have no track are targets. A
                    // persistent command that already holds its track is passed over, because its
                    // Track is set and it counts as a real track would.
                    if (c != null && ListCommandPayload.ExpandsToTracks(c.Kind) && item.TrackId == null)
                    {
                        target = item;
                        command = c;
                        break;
                    }

                    // Uma faixa real na frente encerra a busca quando vai além da antecedência; uma curta
                    // deixa resolver já o comando que vem logo depois dela.
                    if (item.Track != null)
                    {
                        nothingAhead = false;
                        ahead += TimeSpan.FromMilliseconds(item.Track.DurationMs);
                        if (ahead.TotalSeconds > LookAheadSeconds) break;
                    }
                }

                // Nos modos de televisão, sem nada à frente, procura um comando pendente antes do item no ar.
                if (target == null && nothingAhead && _engine.ListMode is ListMode.TelevisionTail or ListMode.TelevisionServices)
                {
                    // When current is -1, Math.Max makes this loop empty, so the backward search
                    // only runs when the item on air is found in the list.
                    for (int i = 0; i < Math.Max(current, 0); i++)
                    {
                        var c = items[i].ItemType == PlaylistItemType.ListCommand
                            ? ListCommandPayload.Parse(items[i].CommandPayload) : null;
                        if (c != null && ListCommandPayload.ExpandsToTracks(c.Kind) && items[i].TrackId == null)
                        {
                            target = items[i];
                            command = c;
                            break;
                        }
                        if (items[i].Track != null) break;
                    }
                }

                if (target == null || command == null) return;

                // O horário da locução considera o tempo que resta da faixa no ar.
                var remaining = _engine.IsPlaying && _engine.OnAir is { } onAir ? onAir.Remaining : TimeSpan.Zero;
                var tracks = await ResolveTracksAsync(command, DateTime.Now + remaining);
                await ReplaceWithTracksAsync(playlist.Id, items, target, tracks, command);

                if (tracks.Count == 0)
                {
                    // Sem efeito (ex.: hora certa sem a faixa gerada, sem locuções): avisa uma vez e segue.
                    if (_warnedEmpty.Add(target.Id))
                        Message?.Invoke(this, $"Comando sem efeito: {ListCommandPayload.Label(command)} (confira as pastas das locuções em Configurações)");

                    // Comando que fica na lista e voltou vazio: para aqui, senão seria resolvido de novo a cada rodada.
                    if (KeepsLine(command)) return;
                }
            }
        }
        finally { _gate.Release(); }
    }

    private static bool IsPersistent(ListCommandKind kind) => kind is
        ListCommandKind.HoraCerta or ListCommandKind.Temperatura or ListCommandKind.Umidade or ListCommandKind.PlayFolder;

    /// <summary>Comandos que ficam na lista (persistentes e os operados uma vez) e são reutilizados a cada execução.</summary>
    private static bool KeepsLine(ListCommand command) => IsPersistent(command.Kind) || ListCommandPayload.IsOnceLine(command);

    /// <summary>Junta várias falas numa faixa só, para a hora ser uma locução corrida e não despejada.</summary>
    private async Task<Track?> JoinAnnouncementAsync(List<Track> parts)
    {
        if (parts.Count == 0) return null;
        if (parts.Count == 1) return parts[0];

        try
        {
            System.IO.Directory.CreateDirectory(_commandsDirectory);
            // Joined files older than 3 hours by last write time are deleted before a new one is
            // written.
            CleanOldJoined();
            var path = Path.Combine(_commandsDirectory,
                $"hora-{DateTime.Now:HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.wav");

            await Task.Run(() => AudioJoiner.JoinToWav(parts.Select(p => p.FilePath).ToList(), path));

            var joined = await _import.ImportFileAsync(path);
            // If the join cannot be imported, only the first part is used, the same fallback as
            // when the join fails.
            if (joined == null) return parts[0];

            // Produto intermediário: o histórico mostra as falas da hora, não esta colagem.
            await _tracks.MarkSystemAsync(joined.Id);
            return joined;
        }
        catch (Exception ex)
        {
            // Se a colagem falhar por qualquer motivo, ao menos a primeira fala toca.
            Log.Warning(ex, "Locução da hora: não foi possível juntar os arquivos; usando só o primeiro");
            return parts[0];
        }
    }

    /// <summary>Apaga colagens antigas, para a pasta de cache não só crescer.</summary>
    private void CleanOldJoined()
    {
        try
        {
            foreach (var f in System.IO.Directory.EnumerateFiles(_commandsDirectory, "hora-*.wav"))
                if (System.IO.File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-3))
                    System.IO.File.Delete(f);
        }
        catch (IOException) { /* um arquivo ainda em uso é removido na próxima vez */ }
    }

    /// <summary>Repositório de log de execução. Opcional: sem ele, a separação não usa histórico.</summary>
    public IPlayLogRepository? PlayLogs { get; init; }

    /// <summary>
    /// Escolhe a próxima faixa de uma categoria obedecendo as regras de separação; se a categoria for pequena
    /// demais para as regras, fica com a que está há mais tempo sem tocar.
    /// </summary>
    private async Task<Track?> DrawCategoryTrackAsync(int categoryId)
    {
        // Up to 100000 tracks of the category are fetched. Deleted tracks and tracks with zero
        // duration are dropped before drawing.
        var fetched = await _tracks.SearchAsync(null, categoryId, 100_000);
        var tracks = fetched.Where(t => !t.IsDeleted && t.DurationMs > 0).ToList();

        var (rules, history) = await LoadSeparationAsync();

        // A pick whose file is missing is removed from the candidates and the draw is retried, up
        // to 8 times. After that the result is null even if other candidates are left.
        for (int attempt = 0; attempt < 8 && tracks.Count > 0; attempt++)
        {
            var track = rules.Pick(tracks, history, DateTime.Now, Random.Shared, out var relaxed);
            if (track == null) return null;

            if (!System.IO.File.Exists(track.FilePath)) { tracks.Remove(track); continue; }

            if (relaxed)
                Log.Information("Separação musical: categoria pequena demais para as regras; escolhida a que estava há mais tempo sem tocar ({Title})", track.Title);
            return track;
        }

        return null;
    }

    private async Task<(SeparationRules Rules, List<SeparationRules.RecentPlay> History)> LoadSeparationAsync()
    {
        var rules = await SeparationRules.LoadAsync(_settings);
        // Without PlayLogs the history is empty, so the separation rules see no recent plays.
        var history = PlayLogs == null ? [] : await rules.LoadHistoryAsync(PlayLogs, DateTime.Now);
        return (rules, history);
    }

    /// <summary>Sugere faixas da pasta pelas regras de separação, evitando faixas recentes.</summary>
    private async Task<Func<IReadOnlyList<string>, string?>?> FolderChooserAsync()
    {
        if (PlayLogs == null) return null;
        var (rules, history) = await LoadSeparationAsync();
        // Without any history there is nothing to separate from, so no chooser is built and the
        // folder pick is plain random.
        if (history.Count == 0) return null;

        var tracks = await _tracks.GetAllAsync();
        var library = tracks.GroupBy(t => t.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        return files =>
        {
            var candidates = files.Select(f => library.TryGetValue(f, out var t)
                ? t : new Track { Id = -1, FilePath = f, Title = Path.GetFileNameWithoutExtension(f) }).ToList();
            return rules.Pick(candidates, history, DateTime.Now, Random.Shared, out _)?.FilePath;
        };
    }

    /// <summary>Escolhe e importa uma faixa da pasta, insistindo quando o arquivo sorteado não toca.</summary>
    private async Task<Track?> DrawFolderTrackAsync(string folder)
    {
        var chooser = await FolderChooserAsync();
        for (int attempt = 0; attempt < 6; attempt++)
        {
            // The separation chooser is used only on the first attempt. Retries after a failed
            // import fall back to random picks so the same file is not chosen again.
            var file = PickRandomFromFolder(folder, _commandsDirectory, attempt == 0 ? chooser : null);
            if (file == null) return null;
            try
            {
                var imported = await _import.ImportFileAsync(file);
                if (imported != null) return imported;
            }
            catch (Exception ex) { Log.Warning(ex, "Pasta aleatória: não foi possível importar {File}", file); }
        }
        return null;
    }

    /// <summary>Calcula as faixas que um comando deve rodar, conforme o tipo.</summary>
    private async Task<List<Track>> ResolveTracksAsync(ListCommand command, DateTime announceAt)
    {
        var result = new List<Track>();

        switch (command.Kind)
        {
            case ListCommandKind.HoraCerta:
                var parts = await _schedulerEngine.ResolveHoraCertaTracksAsync(announceAt);
                var oneTrack = await JoinAnnouncementAsync(parts);
                if (oneTrack != null) result.Add(oneTrack);
                break;

            case ListCommandKind.Temperatura:
                if (await _schedulerEngine.ResolveTemperatureTrackAsync() is { } temperature) result.Add(temperature);
                break;

            case ListCommandKind.Umidade:
                if (await _schedulerEngine.ResolveHumidityTrackAsync() is { } humidity) result.Add(humidity);
                break;

            case ListCommandKind.PlayFolder:
                // Sorteia uma faixa da pasta, insistindo se o arquivo sorteado não tocar.
                var folderTrack = await DrawFolderTrackAsync(command.Path!);
                if (folderTrack != null) result.Add(folderTrack);
                break;

            case ListCommandKind.PlayCategory:
                if (command.ListId is { } categoryId)
                {
                    var track = await DrawCategoryTrackAsync(categoryId);
                    if (track != null) result.Add(track);
                }
                break;

            case ListCommandKind.PlayList:
                // Uma faixa por vez da lista.
                if (command.ListId is { } id) result.AddRange(await _seqLists.TakeNextAsync(id, 1));
                break;

            case ListCommandKind.PlayListOnce:
                if (command.ListId is { } onceId) result.AddRange(await _seqLists.TakeNextAsync(onceId, 0));
                break;
        }

        return result;
    }

    private static bool IsVoiceKind(ListCommandKind kind) =>
        kind is ListCommandKind.HoraCerta or ListCommandKind.Temperatura or ListCommandKind.Umidade;

    /// <summary>Recarrega a fila do motor com o On Air para enxergar inserções/emendas e novos itens.</summary>
    private async Task RefreshEngineQueueAsync(int playlistId)
    {
        var onAir = await _playlists.GetOrCreateOnAirPlaylistAsync();
        if (onAir.Id != playlistId) return;
        _engine.SetQueue(await _playlists.GetItemsAsync(playlistId));
    }

    /// <summary>
    /// Coloca o que o comando produziu na lista. Comandos persistentes/operados uma vez recebem a primeira faixa
    /// no próprio item (para a lista nunca mudar). Os demais são substituídos pelas faixas
    /// produzidas; se o comando vier vazio, é removido.
    /// </summary>
    /// <returns>Quando trocou o comando por faixas, o id do primeiro item produzido (ou null se vazio).</returns>
    private async Task<int?> ReplaceWithTracksAsync(int playlistId, IReadOnlyList<PlaylistItem> items,
        PlaylistItem commandItem, List<Track> tracks, ListCommand command)
    {
        // A command that keeps its line only gets the first track. Any other produced tracks are
        // not added to the list.
        if (KeepsLine(command))
        {
            if (tracks.Count == 0) return null;
            await _playlists.SetItemTrackAsync(commandItem.Id, tracks[0].Id);
            // The engine queue is refreshed only when the change belongs to the on-air playlist.
            await RefreshEngineQueueAsync(playlistId);
            PlaylistModified?.Invoke(this, EventArgs.Empty);
            return commandItem.Id;
        }

        var newIds = new List<int>();
        // Hora certa, temperatura e umidade continuam como itens de comando, já com a faixa da locução.
        var voice = IsVoiceKind(command.Kind);
        foreach (var track in tracks)
        {
            newIds.Add(await _playlists.AddItemAsync(new PlaylistItem
            {
                PlaylistId = playlistId,
                ItemType = voice ? PlaylistItemType.ListCommand : PlaylistItemType.Track,
                CommandPayload = voice ? commandItem.CommandPayload : null,
                TrackId = track.Id,
                Track = track,
                // Acompanha o agendamento que disparou o comando, para o fim da fila não descartar as faixas geradas.
                SchedulerOccurrenceId = commandItem.SchedulerOccurrenceId
            }));
        }

        // The command item is deleted even when no tracks came back, so an empty non-persistent
        // command drops out of the list.
        await _playlists.DeleteItemAsync(commandItem.Id);

        // Reposiciona as faixas no lugar do comando, preservando a ordem do resto da lista.
        var order = items.Select(i => i.Id).ToList();
        var idx = order.IndexOf(commandItem.Id);
        order.Remove(commandItem.Id);
        // The new items take the command's old place. If the command was not in the snapshot, they
        // go to the end.
        order.InsertRange(idx < 0 ? order.Count : idx, newIds);
        // When nothing was produced, no reorder is needed, since the delete already removed the
        // command.
        if (newIds.Count > 0) await _playlists.ReorderAsync(playlistId, order);

        await RefreshEngineQueueAsync(playlistId);
        PlaylistModified?.Invoke(this, EventArgs.Empty);
        return newIds.Count > 0 ? newIds[0] : null;
    }

    /// <summary>Expande na hora um comando específico, sem esperar a antecedência.</summary>
    public async Task<int?> ExpandItemNowAsync(int commandItemId)
    {
        await _gate.WaitAsync();
        try
        {
            var target = await _playlists.GetItemAsync(commandItemId);
            if (target == null) return null;

            var items = (await _playlists.GetItemsAsync(target.PlaylistId)).ToList();
            var item = items.FirstOrDefault(i => i.Id == commandItemId);
            if (item == null) return null;

            // Já tem faixa: nada a resolver.
            if (item.TrackId != null) return item.Id;

            var command = item.ItemType == PlaylistItemType.ListCommand
                ? ListCommandPayload.Parse(item.CommandPayload) : null;
            if (command == null || !ListCommandPayload.ExpandsToTracks(command.Kind)) return null;

            // Expanded right now, so a time check announces the current time rather than a time
            // ahead.
            var tracks = await ResolveTracksAsync(command, DateTime.Now);
            if (tracks.Count == 0)
            {
                Message?.Invoke(this, $"Comando sem efeito: {ListCommandPayload.Label(command)} (confira as pastas das locuções em Configurações)");
                return null;
            }

            return await ReplaceWithTracksAsync(target.PlaylistId, items, item, tracks, command);
        }
        catch (Exception ex) { Log.Warning(ex, "Comandos da lista: erro ao resolver o comando escolhido"); return null; }
        finally { _gate.Release(); }
    }

    private string? PickRandomFromFolder(string folder) => PickRandomFromFolder(folder, _commandsDirectory);

    /// <summary>
    /// Escolhe uma faixa da pasta sem repetir enquanto houver alternativas. O histórico fica no diretório de
    /// comandos e acompanha o caminho normalizado da pasta, então sobrevive a reinício e não mistura pastas.
    /// </summary>
    /// <param name="chooser">Se informado, escolhe entre os arquivos ainda não tocados; sem sugestão, sorteia.</param>
    public static string? PickRandomFromFolder(string folder, string historyDirectory,
        Func<IReadOnlyList<string>, string?>? chooser = null)
    {
        if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder)) return null;

        var files = System.IO.Directory.EnumerateFiles(folder, "*", new System.IO.EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true
        }).Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList();
        if (files.Count == 0) return null;

        System.IO.Directory.CreateDirectory(historyDirectory);
        // The history file name comes from the first 16 hex digits of a SHA-1 of the lowercased
        // folder path. Paths that differ only in case share one history, and different folders
        // never share a file unless their hashes collide in those digits.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            Encoding.UTF8.GetBytes(folder.ToLowerInvariant())))[..16];
        var historyPath = Path.Combine(historyDirectory, $"aleatoria-{key}.txt");
        var played = System.IO.File.Exists(historyPath)
            ? System.IO.File.ReadAllLines(historyPath).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var remaining = files.Where(f => !played.Contains(f)).ToList();
        // Once every file in the folder has been played, the cycle restarts from the full list and
        // the history is cleared. The file picked now becomes the first entry of the new cycle.
        if (remaining.Count == 0)
        {
            remaining = files;
            played.Clear();
        }

        // O chamador pode sugerir a escolha entre os restantes; sem sugestão, sorteia.
        var suggestion = chooser?.Invoke(remaining);
        // A chooser that returns null falls back to a random pick among the files not yet played.
        var file = suggestion ?? remaining[Random.Shared.Next(remaining.Count)];
        played.Add(file);

        // Regrava o histórico só com os arquivos que ainda estão na pasta.
        System.IO.File.WriteAllLines(historyPath, played.Where(files.Contains));
        return file;
    }

    /// <summary>Quando a fila acaba e há pasta de músicas da agenda, volta a tocar músicas dela.</summary>
    private void OnTrackEnded(object? sender, TrackEndedEventArgs e)
    {
        if (!e.CompletedNormally) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // The 1.5 s wait gives the engine time to move on to the next queued item. The
                // folder is resumed only if playback is still stopped after it.
                await Task.Delay(1500);                       // deixa o engine encaminhar o que vinha depois
                if (_engine.IsPlaying) return;               // já voltou a tocar por outro motivo

                var folder = await _settings.GetAsync(MusicFolderKey);
                if (string.IsNullOrWhiteSpace(folder)) return;

                var playlist = await _playlists.GetOrCreateOnAirPlaylistAsync();
                // Any pending item means the list has not really run out, so the folder is left
                // alone.
                if ((await _playlists.GetItemsAsync(playlist.Id)).Any(i => i.Status == PlaylistItemStatus.Pending)) return;

                await PlayFolderAsync(folder);
            }
            catch (Exception ex) { Log.Warning(ex, "Pasta agendada: falha ao retomar depois do fim da fila"); }
        });
    }

    private void OnTrackStarted(object? sender, TrackStartedEventArgs e)
    {
        // Items that do not come from a playlist have no id here and are ignored.
        if (e.Item.PlaylistItemId is not { } itemId) return;

        _ = Task.Run(async () =>
        {
            try
            {
                var item = await _playlists.GetItemAsync(itemId);

                // Comando operado uma vez: não executa nada; com mix, conta como música para a vinheta automática.
                if (item != null && item.ItemType == PlaylistItemType.ListCommand &&
                    ListCommandPayload.Parse(item.CommandPayload) is { } once && ListCommandPayload.IsOnceLine(once))
                {
                    if (once.Mix) await MaybeAutoVinhetaAsync(item);
                    return;
                }

                // Faixa comum: repõe a pasta da agenda e, conforme o caso, acrescenta a vinheta.
                if (item != null && item.ItemType == PlaylistItemType.Track)
                {
                    // A track from the schedule's music folder gets the folder vinheta after it.
                    // Any other track goes through the automatic vinheta count.
                    if (await TopUpFolderMusicAsync(item)) await InsertFolderVinhetaAsync(item);
                    else await MaybeAutoVinhetaAsync(item);
                    return;
                }

                if (item == null || item.ItemType != PlaylistItemType.ListCommand) return;

                var command = ListCommandPayload.Parse(item.CommandPayload);
                if (command == null) return;

                if (command.Kind == ListCommandKind.PlayFolder)
                    await RearmFolderAsync(item.Id, command);
                else if (IsVoiceKind(command.Kind))
                    await _playlists.SetItemTrackAsync(item.Id, null);   // a locução é refeita na próxima passagem
                else await ExecuteAsync(command);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Comandos da lista: falha ao executar");
                Message?.Invoke(this, $"Comando da lista falhou: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Pasta das vinhetas do intervalo automático, vinda do Agendamento. Nulo mantém a varredura pelos nomes
    /// conhecidos sob a raiz das pastas.
    /// </summary>
    public string? VinhetasFolderOverride { get; set; }

    /// <summary>
    /// Depois de uma música, acrescenta um comando de vinheta a cada <c>autovinheta.every</c> músicas, se ligado.
    /// Não enfileira outra vinheta enquanto já houver uma na lista.
    /// </summary>
    private async Task MaybeAutoVinhetaAsync(PlaylistItem item)
    {
        // Only the exact value "0" disables vinhetas. A missing setting or any other value leaves
        // them on.
        if (item.Track == null || await _settings.GetAsync(AutoVinhetaKey) == "0") return;

        var folder = RadioAutomation.Core.Models.MediaFolders.FolderOf(item.Track.FilePath);
        if (folder != null && folder != "Musicas") return;

        // An unreadable setting counts as 1, and values are clamped to 1–20. With every = 3, a
        // vinheta is queued on the third song since the last one.
        var every = int.TryParse(await _settings.GetAsync(AutoVinhetaEveryKey), out var n) ? Math.Clamp(n, 1, 20) : 1;
        // This counter is shared with InsertFolderVinhetaAsync, so songs from both paths count
        // toward the same interval.
        if (++_songsSinceVinheta < every) return;

        var onAir = await _playlists.GetOrCreateOnAirPlaylistAsync();
        if (item.PlaylistId != onAir.Id) return;

        var vinhetas = VinhetasFolderOverride ?? PickVinhetasFolder();
        if (vinhetas == null || !FolderHasAudio(vinhetas)) return;

        await _gate.WaitAsync();
        try
        {
            // Já há um comando da pasta de vinhetas na lista: não duplica.
            var items = (await _playlists.GetItemsAsync(onAir.Id)).ToList();
            var queued = items.Any(i => i.ItemType == PlaylistItemType.ListCommand &&
                ListCommandPayload.Parse(i.CommandPayload) is { Kind: ListCommandKind.PlayFolder } c &&
                string.Equals(c.Path, vinhetas, StringComparison.OrdinalIgnoreCase));
            if (queued) return;

            // The count restarts only when a vinheta command is actually added.
            _songsSinceVinheta = 0;
            // Adding it right after the song that just started makes it play next.
            await AddToListAsync(new ListCommand(ListCommandKind.PlayFolder, 0, Path: vinhetas), afterItemId: item.Id);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Acha a pasta das vinhetas pelos nomes conhecidos: primeiro "Vinhetas_Radio", depois "Vinhetas".
    /// </summary>
    public static string? PickVinhetasFolder(string? root = null)
    {
        var folderNames = new[] { "Vinhetas_Radio", "Vinhetas" };
        foreach (var folderName in folderNames)
        {
            var folder = RadioAutomation.Core.Models.MediaFolders.PathOf(folderName, root);
            if (FolderHasAudio(folder)) return folder;
        }
        return null;
    }

    private static bool FolderHasAudio(string folder)
        => Directory.Exists(folder) && Directory.EnumerateFiles(folder).Any(
            f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));

    /// <summary>Comando de pasta: a cada passagem, o próprio item recebe uma nova faixa sorteada.</summary>
    private async Task RearmFolderAsync(int itemId, ListCommand command)
    {
        await _gate.WaitAsync();
        try
        {
            var track = await DrawFolderTrackAsync(command.Path!);
            if (track == null) return;

            await _playlists.SetItemTrackAsync(itemId, track.Id);
            var playlist = await _playlists.GetOrCreateOnAirPlaylistAsync();
            _engine.SetQueue(await _playlists.GetItemsAsync(playlist.Id));
            PlaylistModified?.Invoke(this, EventArgs.Empty);
        }
        finally { _gate.Release(); }
    }

    private async Task ExecuteAsync(ListCommand command)
    {
        switch (command.Kind)
        {
            case ListCommandKind.PauseProgram:
                await _engine.StopAsync();
                break;

            case ListCommandKind.ResumeProgram:
                await _engine.PlayAsync();
                break;

            case ListCommandKind.Hold:
                // A hold is clamped to 0–3600 seconds.
                await _schedulerEngine.HoldAsync(TimeSpan.FromSeconds(Math.Clamp(command.Seconds, 0, 3600)));
                break;

            case ListCommandKind.Satellite:
                // A satellite window is at least 1 second, and an internet relay below at least 60
                // seconds.
                if (!await _schedulerEngine.StartSatelliteNowAsync(TimeSpan.FromSeconds(Math.Max(1, command.Seconds))))
                    Message?.Invoke(this, "Satélite: não foi possível ligar a entrada de linha.");
                break;

            case ListCommandKind.LineInputStart:
                _lineInput.Start();
                break;

            case ListCommandKind.LineInputStop:
                _lineInput.Stop();
                break;

            case ListCommandKind.RelayInternet:
                if (!await _scheduler.StartRelayNowAsync(command.Name ?? "Rádio", command.Url ?? string.Empty,
                        TimeSpan.FromSeconds(Math.Max(60, command.Seconds))))
                    Message?.Invoke(this, $"Rádio da internet: não foi possível conectar ({command.Name}).");
                break;

            case ListCommandKind.DtmfOn:
            case ListCommandKind.DtmfOff:
                DtmfEnabled = command.Kind == ListCommandKind.DtmfOn;
                DtmfChanged?.Invoke(this, EventArgs.Empty);
                break;

            case ListCommandKind.PostIt:
                ShowPostIt(command.Path);
                break;

            case ListCommandKind.RunProgram:
                await RunProgramAsync(command.Path);
                break;

            case ListCommandKind.LoadList:
                await LoadListAsync(command.Path);
                break;

            case ListCommandKind.LoadEvents:
                await LoadEventsAsync(command.Path);
                break;
        }
    }

    private void ShowPostIt(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            Message?.Invoke(this, "Aviso (post-it): arquivo não encontrado.");
            return;
        }

        var text = System.IO.File.ReadAllText(path);
        if (Path.GetExtension(path).StartsWith(".htm", StringComparison.OrdinalIgnoreCase))
        {
            // Antes de apagar as tags, remove o CONTEÚDO de <script> e <style> — senão o código JavaScript de uma
            // página comum vira um aviso ilegível.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"<(script|style)[^>]*>.*?</\1>", " ",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", " ");
        }

        PostItRequested?.Invoke(this, new PostItRequestedEventArgs
        {
            Title = Path.GetFileNameWithoutExtension(path),
            Text = System.Net.WebUtility.HtmlDecode(text).Trim()
        });
    }

    private async Task RunProgramAsync(string? path)
    {
        // Running a program only happens when the setting is exactly "1". Any other value blocks
        // it.
        if (await _settings.GetAsync("lista.permitir_executar") != "1")
        {
            Message?.Invoke(this, "Executar programa pela lista está bloqueado. Libere em Configurações › Geral, se confiar nesta lista.");
            return;
        }

        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            Message?.Invoke(this, "Executar: arquivo não encontrado.");
            return;
        }

        var ext = Path.GetExtension(path).ToLowerInvariant();
        // Only these three extensions are started. With UseShellExecute, the shell runs them in
        // the file's own folder.
        if (ext is not (".exe" or ".bat" or ".cmd"))
        {
            Message?.Invoke(this, "Executar: só .exe, .bat ou .cmd.");
            return;
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(path)
        });
    }

    /// <summary>
    /// Lê um .m3u/.pls e devolve da lista os caminhos e os comandos originais (`#MRS-CMD:`), para a lista
    /// salva no app recuperar o que o formato emprestado perderia.
    /// </summary>
    public static List<string> ReadListFile(string path, bool keepCommands = false)
    {
        var lines = RadioAutomation.Core.Models.ListFileText.ReadAllLines(path).ToList();

        if (Path.GetExtension(path).Equals(".pls", StringComparison.OrdinalIgnoreCase))
        {
            // PLS guarda "FileN=..." em vez de uma linha por faixa.
            var files = new List<string>();
            foreach (var line in lines)
            {
                var m = System.Text.RegularExpressions.Regex.Match(line, @"^\s*File\d+\s*=\s*(.+?)\s*$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Quotes around PLS paths are removed. MrsCmdN entries are turned back into
                // prefixed command lines so both formats go through the same reader.
                if (m.Success) files.Add(m.Groups[1].Value.Trim('"'));
                else if (keepCommands &&
                         System.Text.RegularExpressions.Regex.Match(line, @"^\s*MrsCmd\d+\s*=\s*(.+?)\s*$",
                             System.Text.RegularExpressions.RegexOptions.IgnoreCase) is { } cmd && cmd.Success)
                    files.Add(CommandLinePrefix + cmd.Groups[1].Value);
            }
            return files;
        }

        // In M3U, lines starting with # or ; are dropped as comments. The only exception is the
        // command prefix when keepCommands is set.
        return lines.Select(l => l.Trim().Trim('"').Trim())
            .Where(l => l.Length > 0 && ((keepCommands && l.StartsWith(CommandLinePrefix, StringComparison.Ordinal)) || (!l.StartsWith('#') && !l.StartsWith(';'))))
            .ToList();
    }

    /// <summary>
    /// Importa um .m3u/.pls como uma playlist do app, com as músicas e também os COMANDOS da lista,
    /// que entram como itens de linha da própria lista.
    /// </summary>
    /// <returns>Id da playlist e quantos itens entraram, ou null se o arquivo não trouxe nada.</returns>
    public async Task<(int Id, int Items)?> ImportListAsPlaylistAsync(string path, string name, IProgress<string>? progress = null)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return null;

        var baseDir = Path.GetDirectoryName(path);
        var items = new List<PlaylistItem>();
        var lines = ReadListFile(path, keepCommands: true);
        int done = 0;

        foreach (var line in lines)
        {
            done++;
            try
            {
                if (line.StartsWith(CommandLinePrefix, StringComparison.Ordinal))
                {
                    if (ListCommandPayload.Parse(line[CommandLinePrefix.Length..]) is { } command)
                        items.Add(await BuildItemAsync(command, 0));
                    continue;
                }

                // Relative entries are resolved against the folder of the list file, not the
                // current directory.
                var file = Path.IsPathRooted(line) ? line : Path.GetFullPath(Path.Combine(baseDir!, line));
                if (!AudioExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
                var track = await _import.ImportFileAsync(file);
                if (track != null) items.Add(new PlaylistItem { ItemType = PlaylistItemType.Track, TrackId = track.Id });
            }
            catch (Exception ex) { Log.Warning(ex, "Importar lista: pulando {Line}", line); }

            // Faixas sem cache de duração exigem uma abertura cada uma; sem o aviso a tela parece travada.
            if (done % 10 == 0 || done == lines.Count)
                progress?.Report($"Importando a lista... {done} de {lines.Count}");
        }

        if (items.Count == 0) return null;

        var id = await _playlists.CreatePlaylistAsync(name, PlaylistKind.Event);
        // Items are built with playlist id 0 and get the real id only after the playlist is
        // created.
        foreach (var it in items) it.PlaylistId = id;
        await _playlists.ReplacePlaylistAsync(id, items);
        return (id, items.Count);
    }

    /// <summary>
    /// Substitui a lista no ar pelos itens do arquivo .m3u/.pls informado. A ordem do arquivo é preservada
    /// e os comandos da lista (`#MRS-CMD:`) viram itens-comando, na posição em que estavam no arquivo.
    /// </summary>
    private async Task LoadListAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            Message?.Invoke(this, "Carregar lista: arquivo não encontrado.");
            return;
        }

        // A agenda de músicas deixa de vigiar a pasta antiga; sem isto, o fim da fila voltaria a puxar músicas dela.
        await _settings.SetAsync(MusicFolderKey, string.Empty);

        var baseDir = Path.GetDirectoryName(path);
        var playlistForNew = await _playlists.GetOrCreateOnAirPlaylistAsync();
        var newItems = new List<PlaylistItem>();
        foreach (var line in ReadListFile(path, keepCommands: true))
        {
            if (line.StartsWith(CommandLinePrefix, StringComparison.Ordinal))
            {
                if (ListCommandPayload.Parse(line[CommandLinePrefix.Length..]) is { } command)
                    newItems.Add(await BuildItemAsync(command, playlistForNew.Id));
                continue;
            }

            var file = Path.IsPathRooted(line) ? line : Path.GetFullPath(Path.Combine(baseDir!, line));
            if (!AudioExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
            var track = await _import.ImportFileAsync(file);
            if (track != null) newItems.Add(new PlaylistItem { PlaylistId = playlistForNew.Id, ItemType = PlaylistItemType.Track, TrackId = track.Id, Track = track });
        }

        // Command items count here too, so a file with commands and no music still replaces the
        // list.
        if (newItems.Count == 0)
        {
            Message?.Invoke(this, "Carregar lista: nenhuma música encontrada no arquivo.");
            return;
        }

        var playlist = await _playlists.GetOrCreateOnAirPlaylistAsync();
        await _playlists.ReplacePlaylistAsync(playlist.Id, newItems);

        var items = await _playlists.GetItemsAsync(playlist.Id);
        // A first item without a track would not play, so it is expanded before the engine starts.
        if (items.Count > 0 && items[0].TrackId == null)
        {
            await ExpandItemNowAsync(items[0].Id);  // o primeiro item precisa de faixa para tocar
            items = await _playlists.GetItemsAsync(playlist.Id);
        }
        _engine.SetQueue(items);
        PlaylistModified?.Invoke(this, EventArgs.Empty);

        if (items.Count > 0)
            await _engine.PlayItemNowAsync(items[0].Id);
    }

    private static readonly string[] AudioExtensions = [".mp3", ".wav", ".wma", ".flac", ".ogg", ".m4a", ".aac"];

    private async Task<bool> PlayFolderAsync(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !System.IO.Directory.Exists(folder) ||
            !HasAudio(folder))
        {
            Message?.Invoke(this, $"Agenda: a pasta de músicas não existe ou está vazia: {folder}");
            return false;
        }

        var tracks = await PickFolderTracksCoreAsync(folder, FolderMusicAhead);
        if (tracks.Count == 0)
        {
            Message?.Invoke(this, $"Agenda: não foi possível ler as músicas da pasta: {folder}");
            return false;
        }

        var playlist = await _playlists.GetOrCreateOnAirPlaylistAsync();
        await ClearStalePlayingAsync(playlist.Id);
        var items = await _playlists.GetItemsAsync(playlist.Id);
        // Only pending items that are neither scheduled events nor files in jingle folders are
        // removed. Played items and items already in progress stay.
        foreach (var item in items.Where(i => i.Status == PlaylistItemStatus.Pending && !IsEventOrJingle(i)))
            await _playlists.DeleteItemAsync(item.Id);

        // Guarda a pasta para o fim da fila e o reabastecimento continuarem nela.
        await _settings.SetAsync(MusicFolderKey, folder);

        int firstId = 0;
        foreach (var track in tracks)
        {
            var id = await _playlists.AddItemAsync(new PlaylistItem
            {
                PlaylistId = playlist.Id,
                ItemType = PlaylistItemType.Track,
                TrackId = track.Id,
                Track = track
            });
            // Ids from the repository are assumed to be nonzero. The first added item is the one
            // started when the engine is idle.
            if (firstId == 0) firstId = id;
        }

        _engine.SetQueue(await _playlists.GetItemsAsync(playlist.Id));
        PlaylistModified?.Invoke(this, EventArgs.Empty);
        // If audio is already playing, the folder tracks just queue behind it.
        if (!_engine.IsPlaying) await _engine.PlayItemNowAsync(firstId);

        return true;
    }

    /// <summary>Item de agendamento ou faixa de uma das pastas de jingles/eventos.</summary>
    private static bool IsEventOrJingle(PlaylistItem item)
    {
        if (item.SchedulerOccurrenceId.HasValue) return true;
        var path = item.Track?.FilePath;
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Any path segment that equals a jingle folder name counts, whatever its depth.
        return path.Split('\\', '/').Any(seg => JingleFolders
            .Any(f => string.Equals(seg, f, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool HasAudio(string folder)
    {
        var files = System.IO.Directory.EnumerateFiles(folder, "*", new System.IO.EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true
        });
        return files.Any(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()));
    }

    private Task<List<Track>> PickFolderTracksAsync(string folder, int count) =>
        PickFolderTracksCoreAsync(folder, count);

    /// <summary>Sorteia faixas da pasta sem repetir as já sorteadas nesta rodada.</summary>
    public async Task<List<Track>> PickFolderTracksCoreAsync(string folder, int count)
    {
        var result = new List<Track>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < count; i++)
        {
            // Algumas tentativas para não repetir uma faixa já sorteada nesta rodada.
            string? file = null;
            // When a pick repeats one from this call, it is retried up to 8 times. A small folder
            // can therefore return fewer than count tracks.
            for (int attempt = 0; attempt < 8 && file == null; attempt++)
            {
                var pick = PickRandomFromFolder(folder);
                if (pick == null) break;
                if (used.Add(pick)) file = pick;
            }
            // Giving up on one slot ends the whole call instead of trying the next slot.
            if (file == null) break;

            var track = await _import.ImportFileAsync(file);
            if (track != null) result.Add(track);
        }
        return result;
    }

    private async Task LoadEventsAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
        {
            Message?.Invoke(this, "Carregar eventos: arquivo não encontrado.");
            return;
        }

        try
        {
            await ImportEventsAsync(path, replace: true);
            Message?.Invoke(this, $"Eventos trocados pelos do arquivo {Path.GetFileName(path)}");
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            Message?.Invoke(this, "Carregar eventos: arquivo inválido.");
        }
    }

    /// <summary>Grava as definições de agendamento do app no arquivo .eventos.</summary>
    public async Task ExportEventsAsync(string path)
    {
        var definitions = await _scheduler.GetDefinitionsAsync();

        // Resolve o caminho do jingle de cada definição, para o arquivo ser portável entre máquinas.
        var paths = new Dictionary<int, string?>();
        foreach (var definition in definitions.Where(d => d.TargetId != null))
        {
            var track = await _tracks.GetByIdAsync(definition.TargetId!.Value);
            paths[definition.TargetId!.Value] = track?.FilePath;
        }

        var json = EventsFile.Export(definitions, id => paths.GetValueOrDefault(id));
        await System.IO.File.WriteAllTextAsync(path, json, new UTF8Encoding(false));
    }

    /// <summary>Importa um arquivo .eventos como definições de agendamento; a grade reflete na hora.</summary>
    /// <param name="replace">True troca todas as definições atuais pelas do arquivo; false acrescenta.</param>
    /// <returns>Quantas definições entraram.</returns>
    public async Task<int> ImportEventsAsync(string path, bool replace)
    {
        var json = await System.IO.File.ReadAllTextAsync(path);
        // The file is parsed before anything is deleted, so a read or parse error leaves the
        // current definitions in place.
        var entries = EventsFile.Parse(json);
        foreach (var entry in entries) _ = TimeSpan.Parse(entry.StartTime);

        if (replace)
        {
            foreach (var existing in await _scheduler.GetDefinitionsAsync())
                await _scheduler.DeleteDefinitionAsync(existing.Id);
        }

        int created = 0;
        foreach (var entry in entries)
        {
            int? targetTrackId = null;
            if (!string.IsNullOrWhiteSpace(entry.TargetFilePath))
            {
                var track = await _import.ImportFileAsync(entry.TargetFilePath);
                // An entry whose target file cannot be imported is skipped and does not count
                // toward created.
                if (track == null) continue;     // jingle do evento que não chegou junto: ignora o evento
                targetTrackId = track.Id;
            }

            await _scheduler.CreateDefinitionAsync(new SchedulerDefinition
            {
                Name = entry.Name,
                ItemType = entry.ItemType,
                TargetId = targetTrackId,
                TargetPayload = entry.TargetPayload,
                RecurrenceType = entry.RecurrenceType,
                RecurrenceConfig = entry.RecurrenceConfig,
                StartTime = TimeSpan.Parse(entry.StartTime),
                IsHardTime = entry.IsHardTime,
                MaxDelayMinutes = entry.MaxDelayMinutes,
                Priority = entry.Priority,
                ValidFrom = entry.ValidFrom,
                ValidUntil = entry.ValidUntil,
                Enabled = entry.Enabled,
                CreatedAt = DateTime.UtcNow
            });
            created++;
        }

        // Occurrences are regenerated so the schedule grid shows the new definitions right away.
        await _scheduler.RegenerateOccurrencesAsync();
        return created;
    }

    public void Dispose()
    {
        // Unsubscribing stops engine events from reaching a disposed instance.
        _engine.TrackStarted -= OnTrackStarted;
        _engine.TrackEnded -= OnTrackEnded;
        _timer.Dispose();
    }

    /// <summary>
    /// Liga/desliga o toque automático de uma vinheta depois das músicas da pasta.
    /// Fica salvo na configuração (<c>autovinheta.enabled</c>: "0" desliga).
    /// Ligado, a vinheta entra a cada <c>autovinheta.every</c> músicas.
    /// </summary>
    public const string AutoVinhetaKey = "autovinheta.enabled";
    public const string AutoVinhetaEveryKey = "autovinheta.every";
    private int _songsSinceVinheta;

    /// <summary>Pasta das músicas da agenda, guardada na configuração.</summary>
    public const string MusicFolderKey = "agenda.music_folder";

    /// <summary>Pastas dos jingles/eventos, que não são apagadas ao trocar a pasta de músicas.</summary>
    private static readonly string[] JingleFolders =
        ["Comerciais", "Vinhetas", "Vinhetas_Radio", "Chamadas", "Hora_Certa", "Programas_Gravados"];


    /// <summary>
    /// Quando começa uma faixa da pasta da agenda, mantém <c>FolderMusicAhead</c> músicas da pasta à frente
    /// na fila. Devolve false se a faixa não é da pasta da agenda ou não está na lista no ar.
    /// </summary>
    private async Task<bool> TopUpFolderMusicAsync(PlaylistItem item)
    {
        var folder = await _settings.GetAsync(MusicFolderKey);
        // Returning false sends the caller to the automatic vinheta path instead.
        if (string.IsNullOrWhiteSpace(folder) || !IsInside(item.Track?.FilePath, folder)) return false;

        var onAir = await _playlists.GetOrCreateOnAirPlaylistAsync();
        if (item.PlaylistId != onAir.Id) return false;

        await _gate.WaitAsync();
        try
        {
            var items = (await _playlists.GetItemsAsync(onAir.Id)).ToList();
            // If the item is not found, current is -1, so Skip(0) counts matching tracks across
            // the whole list.
            var current = items.FindIndex(i => i.Id == item.Id);

            var ahead = items.Skip(current + 1).Count(i =>
                i.Status == PlaylistItemStatus.Pending && i.ItemType == PlaylistItemType.Track && IsInside(i.Track?.FilePath, folder));
            // Example: with one folder song pending ahead, need = 3 − 1 = 2 new tracks are added
            // at the end of the list.
            var need = FolderMusicAhead - ahead;
            if (need > 0)
            {
                foreach (var track in await PickFolderTracksCoreAsync(folder, need))
                    await _playlists.AddItemAsync(new PlaylistItem
                    {
                        PlaylistId = onAir.Id, ItemType = PlaylistItemType.Track, TrackId = track.Id, Track = track
                    });

                _engine.SetQueue(await _playlists.GetItemsAsync(onAir.Id));
                PlaylistModified?.Invoke(this, EventArgs.Empty);
            }
        }
        finally { _gate.Release(); }
        return true;
    }



    /// <summary>Acrescenta uma vinheta logo depois da faixa da pasta que acabou de começar.</summary>
    private async Task InsertFolderVinhetaAsync(PlaylistItem item)
    {
        // Se desativado, respeita a configuração: nada de vinheta; segue música normal da pasta, sem interrupção.
        if (await _settings.GetAsync(AutoVinhetaKey) == "0") return;

        var every = int.TryParse(await _settings.GetAsync(AutoVinhetaEveryKey), out var n) ? Math.Clamp(n, 1, 20) : 1;
        if (++_songsSinceVinheta < every) return;

        var vinhetas = VinhetasFolderOverride ?? PickVinhetasFolder();
        if (vinhetas == null) return;

        await _gate.WaitAsync();
        try
        {
            var onAir = await _playlists.GetOrCreateOnAirPlaylistAsync();
            var items = (await _playlists.GetItemsAsync(onAir.Id)).ToList();
            var at = items.FindIndex(i => i.Id == item.Id);
            if (at < 0) return;

            // Se a próxima faixa já é uma vinheta, não duplica.
            if (at + 1 < items.Count && IsInside(items[at + 1].Track?.FilePath, vinhetas)) return;

            var file = PickRandomFromFolder(vinhetas);
            if (file == null) return;
            var track = await _import.ImportFileAsync(file);
            if (track == null) return;

            _songsSinceVinheta = 0;                         // recomeça a contagem das músicas
            var newId = await _playlists.AddItemAsync(new PlaylistItem
            {
                PlaylistId = onAir.Id, ItemType = PlaylistItemType.Track, TrackId = track.Id, Track = track
            });

            var order = items.Select(i => i.Id).ToList();
            // The new vinheta goes right after the track that just started, so it plays next.
            order.Insert(at + 1, newId);
            await _playlists.ReorderAsync(onAir.Id, order);
            _engine.SetQueue(await _playlists.GetItemsAsync(onAir.Id));
            PlaylistModified?.Invoke(this, EventArgs.Empty);
        }
        finally { _gate.Release(); }
    }

    private static bool IsInside(string? file, string folder)
        => !string.IsNullOrWhiteSpace(file) && !string.IsNullOrWhiteSpace(folder) &&
           Path.GetFullPath(file).StartsWith(Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar,
               StringComparison.OrdinalIgnoreCase);
}
