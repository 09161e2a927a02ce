using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler.MidiaScheduler;
using Serilog;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace RadioAutomation.Scheduler;

public sealed class SchedulerEngine : IScheduler, IDisposable
{
    private const int TickIntervalMs = 1000;
    private static readonly TimeSpan AlertLeadTime = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SkipGraceTime = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RegenerationInterval = TimeSpan.FromHours(1);
    /// <summary>Abastecimento automático: garante no mínimo esta antecedência
    /// de itens inseridos pelo agendador/hora certa.</summary>
    private static readonly TimeSpan AutoFillAhead = TimeSpan.FromMinutes(15);

    private static readonly string[] HoraCertaExtensions = { ".mp3", ".wav", ".wma", ".flac", ".ogg", ".m4a", ".aac" };

    private readonly ISchedulerRepository _repository;
    private readonly IPlaylistRepository _playlistRepository;
    private readonly IAudioEngine _audioEngine;
    private readonly ISettingsStore _settingsStore;
    private readonly ITrackImportService _trackImportService;
    private readonly OccurrenceGenerator _generator;
    private readonly CommercialSyncService _commercialSync;
    private readonly IProgrammingService _programming;

    // Timers do Satélite (entrada de linha) e da Rádio Web (relay): termina as duas
    // por conta própria, sem o Painel Operacional precisar estar aberto.
    private readonly ITemperatureService _temperature;
    private readonly ILineInputService _lineInput;
    private readonly ISeqListService _seqLists;
    private readonly IWebRadioService _webRadio;
    private System.Threading.Timer? _radioTimer;
    private System.Threading.Timer? _satelliteTimer;

    /// <summary>Abastecimento automático roda a cada tantos ticks de 1 s.</summary>
    private const int AutoFillEveryTicks = 5;
    private int _ticksSinceAutoFill;

    /// <summary>A varredura de expirados roda a cada tantos ticks — não toda
    /// passada, pra não custar uma query por segundo à toa.</summary>
    private const int ExpirySweepEveryTicks = 2;
    private int _ticksSinceExpirySweep;

    /// <summary>Enquanto nada tem prazo de validade na fila, a varredura é uma
    /// consulta cara à toa (a playlist toda, a cada 2 s). Vira <c>true</c> ao
    /// inserir item com prazo e continua <c>true</c> até uma varredura encontrar
    /// a fila toda sem expirado.</summary>
    private volatile bool _hasExpiring = true;
    private readonly object _lock = new();

    // occurrence tracking: PlaylistItem.Id → SchedulerOccurrence.Id
    private readonly Dictionary<int, int> _playlistItemToOccurrence = new();

    // hard-time alerts already raised for a given occurrence
    private readonly HashSet<int> _alertedOccurrenceIds = new();

    /// <summary>Última vez que um comercial <b>cliente</b> foi agendado, por cliente —
    /// aplica o intervalo mínimo entre as exibições de um mesmo cliente.</summary>
    private readonly Dictionary<int, DateTime> _commercialLastFiredByClient = new();

    /// <summary>Prioridade de cada ocorrência disparada, por SchedulerOccurrence.Id.</summary>
    private readonly Dictionary<int, int> _occurrencePriority = new();

    internal Func<DateTime> Clock { get; set; } = () => DateTime.Now;

    /// <summary>Pasta padrão dos arquivos da hora certa.</summary>
    internal Func<string?> HoraCertaDefaultFolder { get; set; } = () => MediaFolders.PathOf("Hora_Certa", null);

    /// <summary>Pasta onde ficam os arquivos de hora + minutos já juntados.</summary>
    public Func<string> JoinedAnnouncementsFolder { get; set; } =
        () => Path.Combine(Path.GetTempPath(), "RadioAutomation-comandos");

    /// <summary>
    /// <c>_lastHoraCertaHour</c>: trava em memória pra o mesmo horário da hora certa
    /// não disparar mais de uma vez no mesmo ciclo.
    /// </summary>
    private DateTime? _lastHoraCertaHour;

    /// <summary>
    /// The claim is held by a single value, not a set. Claiming a different moment releases the
    /// earlier one, so a moment can fire again after another moment has been claimed in between.
    /// </summary>
    private bool TryClaimHoraCertaHour(DateTime hour)
    {
        lock (_lock)
        {
            if (_lastHoraCertaHour == hour)
                return false;  // já processado esta hora neste ciclo

            _lastHoraCertaHour = hour;
            return true;
        }
    }

    private System.Threading.Timer? _tickTimer;
    private volatile bool _tickRunning;
    private DateTime _lastRegeneration = DateTime.MinValue;

    /// <summary>"Fade por evento": duração em ms da descida suave do que roda na hora de um
    /// evento, antes de trocar pelo evento — configuração global.</summary>
    public const string EventFadeKey = "events.fade_ms";

    private const string SilenceSecondsSettingKey = "silence.seconds";

    /// <summary>Playlist reaproveitada a cada disparo de um programado com janela própria:
    /// substitui o conteúdo a cada vez (em vez de criar uma nova)</summary>
    public const string EventPlaylistName = "Evento em andamento";

    private System.Threading.Timer? _holdTimer;

    public OperationMode Mode { get; private set; } = OperationMode.Auto;

    /// <summary>
    /// Ligação do Mídia Scheduler — o agendador de grade por horário, rodado como uma
    /// segunda passada dentro da mesma engine a cada tick. O resultado da passada diz se a
    /// programação própria (abastecimento automático) continua valendo.
    /// </summary>
    public MidiaSchedulerBridge? MidiaScheduler { get; set; }

    public event EventHandler? PlaylistChanged;
    public event EventHandler<SchedulerAlertEventArgs>? UpcomingHardTimeAlert;

    /// <summary>Evento disparado quando um programado com janela própria entra: a playlist
    /// do evento é substituída e injetada no player. O host inscreve aqui.</summary>
    public event EventHandler<EventWindowEventArgs>? EventWindowStarted;

    /// <summary>O que o comando "Abrir uma Playlist" resolve no host do player.</summary>
    public Func<string, Task<bool>>? LoadListHandler { get; set; }

    /// <summary>Hora certa toca rodando por cima da música (ducking).
    /// O host baixa volume e fala. Ausente → hora certa entra na fila (fallback).</summary>
    public Func<IReadOnlyList<Track>, Task<bool>>? AnnouncementOverlayHandler { get; set; }

    /// <summary>Toca uma pasta do acervo na hora (comando de tocar pasta).</summary>
    public Func<string, Task<bool>>? PlayFolderHandler { get; set; }

    /// <summary>Pasta de jingle/vinheta: cantada depois de um bloco da pasta
    /// <c>Comerciais</c> programado no agendador, quando ainda não há vinheta logo
    /// depois do que está no ar.</summary>
    internal Func<string?> VinhetasFolderProvider { get; set; } = () => ListCommandService.PickVinhetasFolder(null);

    /// <summary>Sorteia <c>count</c> arquivos de uma pasta do acervo: o bloco de pasta
    /// usa na hora; o bloco comercial usa com <c>count = 1</c> pra sortear a vinheta.</summary>
    public Func<string, int, Task<List<Track>>>? PickFolderTracksHandler { get; set; }

    /// <summary>Resolve um comando de canal de um item de playlist (<c>TrackId == null</c>
    /// + <c>CommandPayload</c>, ex: <c>load-list</c> dentro de um bloco).</summary>
    public Func<int, Task<int?>>? ExpandCommandHandler { get; set; }

    public SchedulerEngine(
        ISchedulerRepository repository,
        IPlaylistRepository playlistRepository,
        IAudioEngine audioEngine,
        ICampaignRepository campaignRepository,
        ISettingsStore settingsStore,
        ITrackImportService trackImportService,
        IProgrammingService programming,
        ITemperatureService temperature,
        ILineInputService lineInput,
        ISeqListService seqLists,
        IWebRadioService webRadio)
    {
        _seqLists = seqLists;
        _webRadio = webRadio;
        // stream caiu: devolve o que estava tocando, igual ao fim do tempo.
        _webRadio.Dropped += (_, _) => StopRelayInternal(resume: true);
        _programming = programming;
        _temperature = temperature;
        _lineInput = lineInput;
        _repository = repository;
        _playlistRepository = playlistRepository;
        _audioEngine = audioEngine;
        _settingsStore = settingsStore;
        _trackImportService = trackImportService;
        _generator = new OccurrenceGenerator(repository, () => Clock());
        _commercialSync = new CommercialSyncService(campaignRepository, this);
        _audioEngine.TrackStarted += OnTrackStarted;
    }

    public void Start()
    {
        if (_tickTimer is null)
            _tickTimer = new Timer(OnTick, null, TickIntervalMs, TickIntervalMs);
    }

    public Task SetModeAsync(OperationMode mode)
    {
        Mode = mode;
        return Task.CompletedTask;
    }

    public Task<int> CreateDefinitionAsync(SchedulerDefinition definition)
        => CreateOrUpdateAsync(definition, isNew: true);

    public Task UpdateDefinitionAsync(SchedulerDefinition definition)
        => CreateOrUpdateAsync(definition, isNew: false);

    private async Task<int> CreateOrUpdateAsync(SchedulerDefinition definition, bool isNew)
    {
        if (isNew)
            await _repository.AddDefinitionAsync(definition);
        else
            await _repository.UpdateDefinitionAsync(definition);

        await _generator.RegenerateAsync();
        return definition.Id;
    }

    public async Task DeleteDefinitionAsync(int id)
    {
        await _repository.DeleteDefinitionAsync(id);
    }

    public Task<IReadOnlyList<SchedulerDefinition>> GetDefinitionsAsync()
        => _repository.GetDefinitionsAsync();

    public Task<IReadOnlyList<SchedulerOccurrence>> GetUpcomingOccurrencesAsync(int hoursAhead = 168)
        => _repository.GetUpcomingOccurrencesAsync(DateTime.Now, DateTime.Now.AddHours(hoursAhead));

    public async Task RegenerateOccurrencesAsync()
    {
        await _commercialSync.SyncAsync();
        await _generator.RegenerateAsync();
    }

    private void OnTick(object? state)
    {
        // This skips the tick if the previous one is still running, so slow database or fade waits
        // never overlap. The check-then-set is not atomic.
        if (_tickRunning) return;
        _tickRunning = true;
        // The continuation always clears the running flag. A faulted tick reads its exception so
        // it is observed, and the timer keeps going.
        RunTickAsync().ContinueWith(t =>
        {
            _tickRunning = false;
            if (t.Exception != null)
            {
                // don't let one bad tick stop the scheduler
                _ = t.Exception;
            }
        }, TaskScheduler.Default);
    }

    internal async Task RunTickAsync()
    {
        var now = Clock();

        // Due occurrences are sorted by time, then priority (a missing definition counts as 100,
        // where a lower number means higher priority), then id. The result goes through the
        // commercial block reorder before firing.
        foreach (var occurrence in CommercialBlockOrder.ReorderBlock(
            (await _repository.GetDueOccurrencesAsync(now))
            .OrderBy(o => o.OccurrenceAt)
            .ThenBy(o => o.Definition?.Priority ?? 100)
            .ThenBy(o => o.Id)
            .ToList()))
        {
            if (occurrence.Definition is null) continue;

            if (Mode == OperationMode.Auto)
            {
                await TriggerOccurrenceAsync(occurrence, occurrence.Definition);
            }
            else
            {
                // silent/manual: skip occurrences past grace window
                if (now - occurrence.OccurrenceAt > SkipGraceTime)
                    await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Skipped);
            }
        }

        if (Mode == OperationMode.Silent)
            await RaiseUpcomingAlertsAsync(now);

        // Programados vencidos somem da fila — em qualquer modo (auto/manual/silent),
        // pra nunca tocarem atrasados nem atrasarem o que vem depois.
        if (_hasExpiring && ++_ticksSinceExpirySweep >= ExpirySweepEveryTicks)
        {
            _ticksSinceExpirySweep = 0;
            await RemoveExpiredItemsAsync(now);
        }

        // Abastecimento automático (AutoFill do canal) — roda a cada poucos ticks.
        bool fillDue = ++_ticksSinceAutoFill >= AutoFillEveryTicks;
        if (fillDue)
            _ticksSinceAutoFill = 0;

        // Mídia Scheduler: a passada da grade roda antes; o resultado diz se a
        // programação própria (abastecimento automático) continua valendo.
        bool useOwnProgramming = true;
        if (MidiaScheduler is { } mediaScheduler)
        {
            try
            {
                // A media scheduler failure is logged and the engine's own programming takes over
                // for this tick.
                var mediaResult = await mediaScheduler.TickAsync(Mode == OperationMode.Auto, fillDue);
                useOwnProgramming = mediaResult.UseOwnProgramming;
                if (mediaResult.Added > 0)
                    PlaylistChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Mídia Scheduler: erro na passada; a programação própria assume");
            }
        }

        // The playlist-change event is raised only if auto-fill is enabled and actually added
        // items.
        if (useOwnProgramming && Mode == OperationMode.Auto && fillDue)
        {
            bool fillEnabled = await _programming.GetAutoFillEnabledAsync();
            if (fillEnabled)
                fillEnabled = await _programming.FillPlaylistAsync(AutoFillAhead) > 0;
            if (fillEnabled)
                PlaylistChanged?.Invoke(this, EventArgs.Empty);
        }

        // Regeneration runs at most once an hour. Because the start value is MinValue, the first
        // tick always regenerates.
        if (now - _lastRegeneration > RegenerationInterval)
        {
            await RegenerateOccurrencesAsync();
            _lastRegeneration = now;
        }
    }

    private async Task RaiseUpcomingAlertsAsync(DateTime now)
    {
        var upcoming = await _repository.GetUpcomingOccurrencesAsync(now, now.Add(AlertLeadTime));

        foreach (var occurrence in upcoming)
        {
            if (occurrence.Definition is null || !occurrence.Definition.IsHardTime) continue;

            lock (_lock)
            {
                // Each hard-time occurrence is alerted once. The set is never cleared here.
                if (!_alertedOccurrenceIds.Add(occurrence.Id)) continue;
            }

            UpcomingHardTimeAlert?.Invoke(this, new SchedulerAlertEventArgs
            {
                DefinitionName = occurrence.Definition.Name,
                OccurrenceAt = occurrence.OccurrenceAt,
                TimeUntilDue = occurrence.OccurrenceAt - now
            });
        }
    }

    private async Task TriggerOccurrenceAsync(SchedulerOccurrence occurrence, SchedulerDefinition definition)
    {
        // Ocorrência atrasada demais (app fechado no horário, por exemplo): pula,
        // em vez de tocar tarde.
        if (definition.MaxDelayMinutes is { } maxDelay
            && (Clock() - occurrence.OccurrenceAt).TotalMinutes > maxDelay)
        {
            await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Skipped);
            return;
        }

        // Comercial cliente com intervalo mínimo entre exibições: se o mesmo cliente
        // já exibiu um comercial dele há menos de minIntervalMinutes, esta ocorrência
        // não dispara agora. O período vem gravado junto do alvo no TargetPayload.
        if (definition.ItemType == SchedulerItemType.CommercialCampaign)
        {
            var (_, clientIdForGate) = ExtractCommercialLink(definition);
            int minIntervalMinutes = ExtractMinIntervalMinutes(definition.TargetPayload);
            // The client interval gate applies only when the payload has a clientId and a positive
            // minIntervalMinutes. A gated occurrence returns with no status change, so it stays
            // due and is retried on later ticks.
            if (clientIdForGate is not null && minIntervalMinutes > 0)
            {
                lock (_lock)
                {
                    if (_commercialLastFiredByClient.TryGetValue(clientIdForGate.Value, out var lastFired)
                        && Clock() - lastFired < TimeSpan.FromMinutes(minIntervalMinutes))
                    {
                        return;
                    }
                }
            }
        }

        bool isHard = definition.IsHardTime;

        // Há um programado tocando agora: um de prioridade pior (número maior) é pulado;
        // os demais entram sem atropelar o que está no ar.
        if (await PlayingEventPriorityAsync() is int playingPriority)
        {
            if (definition.Priority > playingPriority)
            {
                await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Skipped);
                return;
            }
            isHard = false;
        }

        // Priority is recorded per occurrence so a later occurrence can compare against whatever
        // is playing. Entries are never removed.
        lock (_lock) { _occurrencePriority[occurrence.Id] = definition.Priority; }

        await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Triggered, actualAt: Clock());

        // Comercial cliente disparado: registra o início da exibição pro
        // cálculo do mínimo nas próximas (mesmo cliente).
        if (definition.ItemType == SchedulerItemType.CommercialCampaign)
        {
            var (_, clientIdForGate) = ExtractCommercialLink(definition);
            // The client timestamp is set when the occurrence fires, not when it plays, and only
            // after the priority check has passed.
            if (clientIdForGate is not null)
                lock (_lock) { _commercialLastFiredByClient[clientIdForGate.Value] = Clock(); }
        }

        if (definition.ItemType == SchedulerItemType.RadioCommand)
        {
            await RunCommandAsync(occurrence, definition);
            return;
        }

        // Microphone items are marked Failed and produce no audio here.
        if (definition.ItemType == SchedulerItemType.Microfone)
        {
            await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Failed);
            return;
        }

        var newItems = await BuildPlaylistItemsAsync(definition, occurrence.Id);
        if (newItems.Count == 0)
        {
            await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Failed);
            return;
        }

        // Programado com janela própria: vira o evento em andamento, com playlist própria.
        if (definition.OwnWindow)
        {
            await RunInOwnWindowAsync(definition, occurrence, newItems, isHard);
            return;
        }

        await InsertItemsIntoPlaylistAsync(newItems, isHard, occurrence.Id,
            expiresAt: ExpiryFor(definition, occurrence));
    }

    private async Task RunInOwnWindowAsync(SchedulerDefinition definition,
        SchedulerOccurrence occurrence, List<PlaylistItem> newItems, bool playNow)
    {
        // Janela única, reaproveitada a cada disparo: o anterior sai, o novo entra.
        var eventPlaylistId = await _playlistRepository.GetOrCreateNamedPlaylistAsync(EventPlaylistName);
        // The items are moved onto the shared event playlist and reset to Pending before the
        // replace, so the earlier event's contents are dropped.
        foreach (var x in newItems)
        {
            x.PlaylistId = eventPlaylistId;
            x.Status = PlaylistItemStatus.Pending;
        }
        await _playlistRepository.ReplacePlaylistAsync(eventPlaylistId, newItems);

        var eventItems = await _playlistRepository.GetItemsAsync(eventPlaylistId);
        var items = eventItems.ToList();

        // Comando no meio da lista (ex: bloco que abre uma lista) só vira mídia de verdade
        // agora, antes de a janela ir pro player.
        if (ExpandCommandHandler is { } expand)
        {
            bool changed = false;
            foreach (var commandItem in items.Where(i => i.ItemType == PlaylistItemType.Command && i.TrackId is null))
            {
                try
                {
                    await expand(commandItem.Id);
                    changed = true;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Evento {Name}: não foi possível resolver um comando", definition.Name);
                }
            }
            if (changed)
            {
                eventItems = await _playlistRepository.GetItemsAsync(eventPlaylistId);
                items = eventItems.ToList();
            }
        }
        // Items with no resolved track are dropped, including commands that did not expand. An
        // empty result marks the occurrence Failed.
        items = items.Where(i => i.Track is not null).ToList();
        if (items.Count == 0)
        {
            await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Failed);
            return;
        }

        // Only the first item of the window is mapped to the occurrence, so its start marks it
        // Played.
        lock (_lock) { _playlistItemToOccurrence[items[0].Id] = occurrence.Id; }

        EventWindowStarted?.Invoke(this, new EventWindowEventArgs
        {
            Name = definition.Name,
            Items = items,
            LockPlayerControls = definition.LockPlayerControls
        });

        _audioEngine.InjectAfterCurrent(items, playNow);
    }

    /// <summary>Prioridade do programado em execução no momento — <c>null</c> quando
    /// nada está tocando agora ou quando quem toca agora não veio de agendamento.</summary>
    private async Task<int?> PlayingEventPriorityAsync()
    {
        var onAir = await _playlistRepository.GetOrCreateOnAirPlaylistAsync();
        var playingItem = (await _playlistRepository.GetItemsAsync(onAir.Id))
            .FirstOrDefault(i => i.Status == PlaylistItemStatus.Playing);
        if (playingItem is null)
        {
            // item de evento fica na playlist do evento, não na do ar.
            var eventPlaylistId = await _playlistRepository.GetOrCreateNamedPlaylistAsync(EventPlaylistName);
            playingItem = (await _playlistRepository.GetItemsAsync(eventPlaylistId))
                .FirstOrDefault(i => i.Status == PlaylistItemStatus.Playing);
        }
        // A playing item without an occurrence id gives null, so nothing is prioritized against
        // it. An occurrence unknown to the map, for example after a restart, counts as priority
        // 100.
        if (playingItem?.SchedulerOccurrenceId is not int occurrenceId) return null;

        lock (_lock)
        {
            return _occurrencePriority.TryGetValue(occurrenceId, out var priority)
                ? priority
                : 100;
        }
    }

    /// <summary>
    /// Only non-hard items with a MaxDelay get an expiry, at the occurrence time plus the delay.
    /// For example, 10:00 with a 15 minute delay expires at 10:15.
    /// </summary>
    private static DateTime? ExpiryFor(SchedulerDefinition definition, SchedulerOccurrence occurrence)
        => !definition.IsHardTime && definition.MaxDelayMinutes is { } maxDelay
            ? occurrence.OccurrenceAt.AddMinutes(maxDelay)
            : null;

    private async Task InsertItemsIntoPlaylistAsync(List<PlaylistItem> newItems, bool isHardTime, int occurrenceId,
        DateTime? expiresAt = null)
    {
        var playlist = await _playlistRepository.GetOrCreateOnAirPlaylistAsync();
        var currentItems = (await _playlistRepository.GetItemsAsync(playlist.Id)).ToList();

        foreach (var item in newItems)
        {
            item.PlaylistId = playlist.Id;
            item.ExpiresAt = expiresAt;
            await _playlistRepository.AddItemAsync(item);
        }

        // marca que há itens com prazo — a próxima varredura confere a fila toda.
        if (expiresAt is not null)
            _hasExpiring = true;

        // Reordena: hora certa entra logo depois do que está no ar. Programado comum
        // não passa a frente de outros programados pendentes — entra depois deles.
        int onAirIndex = _audioEngine.OnAir?.PlaylistItemId is { } onAirId
            ? currentItems.FindIndex(i => i.Id == onAirId)
            : -1;
        // Falls back to the item whose status is Playing when the engine reports no on-air item or
        // that item is not in the list. If neither is found the index stays at -1 and the insert
        // goes to the front of the queue.
        if (onAirIndex < 0)
            onAirIndex = currentItems.FindIndex(i => i.Status == PlaylistItemStatus.Playing);
        var reorderedIds = currentItems.Select(i => i.Id).ToList();
        var insertAt = onAirIndex + 1;

        // A non-hard item moves past every pending item from another occurrence that sits just
        // after the on-air one. It stops at the first item that is not pending or not scheduled.
        // If nothing is on air, insertAt starts at 0.
        if (!isHardTime)
            while (insertAt < currentItems.Count
                   && currentItems[insertAt].Status == PlaylistItemStatus.Pending
                   && currentItems[insertAt].SchedulerOccurrenceId is not null)
                insertAt++;

        // The new ids are not in currentItems, which was read before AddItemAsync. Splicing them
        // in here keeps every existing item in its old relative order.
        reorderedIds.InsertRange(insertAt, newItems.Select(i => i.Id));
        await _playlistRepository.ReorderAsync(playlist.Id, reorderedIds);

        // The item map is only filled for ids above zero, so manual blocks (occurrenceId 0) are
        // never marked Played by OnTrackStarted. Only the first inserted item is mapped, so the
        // occurrence becomes Played when its block starts.
        if (occurrenceId > 0)
            lock (_lock) { _playlistItemToOccurrence[newItems[0].Id] = occurrenceId; }

        // primeiro item inserido é comando de canal — resolve agora.
        if (newItems[0].ItemType == PlaylistItemType.Command && newItems[0].TrackId is null
            && ExpandCommandHandler is { } expand)
        {
            try { await expand(newItems[0].Id); }
            catch (Exception ex)
            {
                Log.Warning(ex, "Evento: não foi possível resolver o primeiro comando da lista");
            }
        }

        // The queue is re-read after the reorder and the possible expansion, so the audio engine
        // gets the final order and contents.
        var refreshedItems = await _playlistRepository.GetItemsAsync(playlist.Id);
        _audioEngine.SetQueue(refreshedItems);
        PlaylistChanged?.Invoke(this, EventArgs.Empty);

        if (isHardTime)
        {
            // "Fade por evento": não troca seco o que está tocando — desce o volume em
            // <N> ms (preferência do evento, 500–15000 ms) e só então toca o item novo.
            if (_audioEngine.SupportsSmoothFade && _audioEngine.IsPlaying && newItems.Count > 0)
            {
                var fadeRaw = await _settingsStore.GetAsync(EventFadeKey);
                // A missing or non-numeric setting gives 4000 ms. A numeric value is clamped, so
                // 200 becomes 500 and 20000 becomes 15000.
                int fadeMs = int.TryParse(fadeRaw, out var fv) ? Math.Clamp(fv, 500, 15000) : 4000;
                _audioEngine.RequestFadeOut(fadeMs);
                // The wait is bounded at the fade length plus 2.5 s. With the default 4000 ms that
                // is a 6.5 s ceiling, even if IsPlaying never turns false.
                var deadline = DateTime.UtcNow.AddMilliseconds(fadeMs + 2500);
                // This polls every 100 ms inside the tick, so a hard-time fade holds up the rest
                // of the pass for up to the deadline.
                while (_audioEngine.IsPlaying && DateTime.UtcNow < deadline)
                    await Task.Delay(100);
                await _audioEngine.PlayItemNowAsync(newItems[0].Id);
            }
            else
            {
                await _audioEngine.NextAsync();
            }
        }
    }

    /// <summary>Remove da fila os itens pendentes que passaram do prazo de
    /// validade — reordenação/ajuste só acontece se algum realmente expirou.</summary>
    private async Task RemoveExpiredItemsAsync(DateTime now)
    {
        var onAir = await _playlistRepository.GetOrCreateOnAirPlaylistAsync();
        var items = await _playlistRepository.GetItemsAsync(onAir.Id);
        var expired = items
            .Where(i => i.Status == PlaylistItemStatus.Pending
                && i.ExpiresAt is { } exp && exp < now)
            .ToList();

        if (expired.Count == 0)
        {
            // With nothing expired, the flag is recomputed: it stays set only while a pending item
            // still has an expiry.
            _hasExpiring = items.Any(i => i.Status == PlaylistItemStatus.Pending && i.ExpiresAt is not null);
            return;
        }

        foreach (var item in expired)
        {
            await _playlistRepository.DeleteItemAsync(item.Id);
            // A deleted item's occurrence is marked Skipped. A multi-item block marks the same
            // occurrence once per removed item.
            if (item.SchedulerOccurrenceId is { } occurrenceId)
                await _repository.UpdateOccurrenceStatusAsync(occurrenceId, SchedulerOccurrenceStatus.Skipped);
        }

        var remaining = await _playlistRepository.GetItemsAsync(onAir.Id);
        _audioEngine.SetQueue(remaining);
        PlaylistChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Já há uma vinheta da coleção logo depois do que está no ar? Compara pelo
    /// caminho completo, com barra à direita na pasta.</summary>
    private async Task<bool> VinhetaAlreadyFollowsAsync(string vinhetaFolder)
    {
        var onAir = await _playlistRepository.GetOrCreateOnAirPlaylistAsync();
        var items = (await _playlistRepository.GetItemsAsync(onAir.Id)).ToList();
        int idx = _audioEngine.OnAir?.PlaylistItemId is { } onId
            ? items.FindIndex(i => i.Id == onId)
            : items.FindIndex(i => i.Status == PlaylistItemStatus.Playing);
        // This returns false if there is no on-air item or nothing follows it.
        if (idx < 0 || idx + 1 >= items.Count) return false;

        var next = items[idx + 1].Track?.FilePath;
        if (string.IsNullOrEmpty(next)) return false;
        // A separator is appended so that a sibling folder with the same name prefix does not
        // match. The comparison ignores case.
        string folder = Path.GetFullPath(vinhetaFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return Path.GetFullPath(next).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>O bloco é da coleção <c>Comerciais</c>? A fronteira é o nome da pasta do bloco.</summary>
    private static bool IsCommercialFolder(string folder) =>
        string.Equals(Path.GetFileName(folder.TrimEnd('\\', '/')), "Comerciais", StringComparison.OrdinalIgnoreCase);

    private async Task RunCommandAsync(SchedulerOccurrence occurrence, SchedulerDefinition definition)
    {
        var (command, arg) = SchedulerCommandPayload.Parse(definition.TargetPayload);

        switch (command)
        {
            case SchedulerCommand.Pause:
                StopRelayInternal(resume: false);
                await _audioEngine.StopAsync();
                // Stopping the relay before the engine leaves no audio running after a pause.
                await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Played, actualAt: DateTime.Now);
                return;

            case SchedulerCommand.Play:
                // preempta relay e satélite — um comando de tocar não faz sentido
                // se há outro áudio ainda vivo.
                StopRelayInternal(resume: false);
                StopSatellite(resume: false);
                await _audioEngine.PlayAsync();
                await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Played, actualAt: DateTime.Now);
                return;

            case SchedulerCommand.PlayRadio:
            {
                // "Programar rádio web" ([NomeDaRádio][URL]): toca pelos minutos do comando.
                var (rName, rUrl) = SchedulerCommandPayload.ParseRadio(definition.TargetPayload);
                bool ok = await StartRelayNowAsync(
                    string.IsNullOrWhiteSpace(rName) ? definition.Name : rName,
                    rUrl,
                    TimeSpan.FromMinutes(Math.Max(1, arg)));
                await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, ok ? SchedulerOccurrenceStatus.Played : SchedulerOccurrenceStatus.Failed, actualAt: DateTime.Now);
                return;
            }

            case SchedulerCommand.LoadList:
            {
                // O caminho vai embutido no payload da definição; quem abre a lista é o host.
                string? listPath = SchedulerCommandPayload.ParseLoadListPath(definition.TargetPayload);
                // With no handler set, the command is marked Failed.
                bool listOk = LoadListHandler is { } loadList
                              && await loadList(listPath);
                await _repository.UpdateOccurrenceStatusAsync(occurrence.Id,
                    listOk ? SchedulerOccurrenceStatus.Played : SchedulerOccurrenceStatus.Failed,
                    actualAt: DateTime.Now);
                return;
            }

            case SchedulerCommand.PlayFolder:
            {
                // Configuração inline na definição.
                string folderPath = SchedulerCommandPayload.ParseFolder(definition.TargetPayload).Folder;
                bool folderOk = PlayFolderHandler is { } playFolder
                                && await playFolder(folderPath);
                await _repository.UpdateOccurrenceStatusAsync(occurrence.Id,
                    folderOk ? SchedulerOccurrenceStatus.Played : SchedulerOccurrenceStatus.Failed,
                    actualAt: DateTime.Now);
                return;
            }

            case SchedulerCommand.SeqList:
            {
                // bloco de pasta: sorteia N do acervo ao disparar (padrão 5, até 50).
                var (blockFolder, count) = SchedulerCommandPayload.ParseFolder(definition.TargetPayload);
                var picked = PickFolderTracksHandler is { } pick
                    ? await pick(blockFolder, Math.Clamp(count <= 0 ? 5 : count, 1, 50))
                    : new List<Track>();
                if (picked.Count == 0)
                {
                    await _repository.UpdateOccurrenceStatusAsync(
                        occurrence.Id, SchedulerOccurrenceStatus.Failed, actualAt: DateTime.Now);
                    return;
                }
                // Bloco da coleção Comerciais: uma vinheta sorteada vai junto, a menos que
                // uma já esteja logo depois do que está no ar.
                string? vinhetaFolder;
                // A jingle is added only for a folder whose last segment is Comerciais, and only
                // when no jingle already follows the on-air item.
                if (IsCommercialFolder(blockFolder)
                    && PickFolderTracksHandler is { } pickVinheta
                    && (vinhetaFolder = VinhetasFolderProvider()) is not null
                    && !await VinhetaAlreadyFollowsAsync(vinhetaFolder))
                    picked.AddRange(await pickVinheta(vinhetaFolder, 1));

                await InsertItemsIntoPlaylistAsync(
                    picked.Select(t => new PlaylistItem
                    {
                        ItemType = PlaylistItemType.Audio,
                        TrackId = t.Id,
                        SchedulerOccurrenceId = occurrence.Id
                    }).ToList(), false, occurrence.Id, ExpiryFor(definition, occurrence));
                return;
            }

            case SchedulerCommand.HoraCertaAntes:
                await ScheduleHoraCertaAntesAsync(occurrence, definition);
                return;

            case SchedulerCommand.Satellite:
            {
                // Entrada de linha da placa como mídia (ver ILineInputService)
                // durante <arg> minutos e devolve.
                bool started = await StartSatelliteAsync(TimeSpan.FromMinutes(Math.Max(1, arg)));
                await _repository.UpdateOccurrenceStatusAsync(occurrence.Id,
                    started ? SchedulerOccurrenceStatus.Played : SchedulerOccurrenceStatus.Failed,
                    actualAt: DateTime.Now);
                return;
            }

            case SchedulerCommand.AutoVinhetaOn:
            case SchedulerCommand.AutoVinhetaOff:
                // Liga/desliga a vinheta automática — só grava a configuração.
                await _settingsStore.SetAsync("autovinheta.enabled",
                    command == SchedulerCommand.AutoVinhetaOn ? "1" : "0");
                await _repository.UpdateOccurrenceStatusAsync(
                    occurrence.Id, SchedulerOccurrenceStatus.Played, actualAt: DateTime.Now);
                return;

            case SchedulerCommand.SetSilenceConfig:
            case SchedulerCommand.SetSilenceOff:
            {
                // "Ligar" restaura o valor salvo (padrão 10 s) e o grava de volta;
                // "Desligar" configura 0 no canal.
                int savedSeconds = 0;
                if (command == SchedulerCommand.SetSilenceConfig)
                {
                    var raw = await _settingsStore.GetAsync(SilenceSecondsSettingKey);
                    savedSeconds = int.TryParse(raw, out var s) && s > 0 ? s : 10;
                    await _settingsStore.SetAsync(SilenceSecondsSettingKey, savedSeconds.ToString());
                }
                _audioEngine.ConfigureSilenceSkip(savedSeconds);
                await _repository.UpdateOccurrenceStatusAsync(
                    occurrence.Id, SchedulerOccurrenceStatus.Played, actualAt: DateTime.Now);
                return;
            }
        }

        // Commands not handled above fall through to the time, temperature and humidity inserts.
        // An unknown command ends up Played with no audio.
        var tracks = new List<Track>();

        // Hora certa: uma vez por horário agendado; hora + minutos juntos num arquivo só.
        if ((command == SchedulerCommand.HoraCertaInsert || command == SchedulerCommand.HoraCertaTemperatureInsert)
            && TryClaimHoraCertaHour(occurrence.OccurrenceAt))
        {
            tracks.AddRange(await JoinHoraCertaForPlaylistAsync(
                await ResolveHoraCertaTracksAsync(occurrence.OccurrenceAt)));
        }

        if (command == SchedulerCommand.TemperatureInsert || command == SchedulerCommand.HoraCertaTemperatureInsert)
        {
            var temperatureTrack = await ResolveTemperatureTrackAsync();
            if (temperatureTrack is not null)
                tracks.Add(temperatureTrack);
        }

        if (command == SchedulerCommand.HumidityInsert)
        {
            var humidityTrack = await ResolveHumidityTrackAsync();
            if (humidityTrack is not null)
                tracks.Add(humidityTrack);
        }

        if (tracks.Count == 0)
        {
            await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Played, actualAt: DateTime.Now);
            return;
        }

        // Hora certa toca rodando por cima da música — nada avança. Overlay indisponível,
        // ou não há nada tocando: encaixa na fila mesmo.
        if (AnnouncementOverlayHandler is { } overlay && _audioEngine.IsPlaying)
        {
            await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Played, actualAt: DateTime.Now);
            _ = Task.Run(async () =>
            {
                try { await overlay(tracks); }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Hora certa: falha ao tocar por cima da música");
                }
            });
            return;
        }

        await InsertItemsIntoPlaylistAsync(tracks.Select(t => new PlaylistItem
        {
            ItemType = PlaylistItemType.Audio,
            TrackId = t.Id,
            SchedulerOccurrenceId = occurrence.Id
        }).ToList(), definition.IsHardTime, occurrence.Id,
            expiresAt: ExpiryFor(definition, occurrence));
    }

    /// <summary>Hora certa que termina na virada da hora: espera o que sobra até
    /// a próxima hora cheia menos a duração dela e entra no ar — por cima da música
    /// (overlay) se algo está tocando, senão na fila.</summary>
    private async Task ScheduleHoraCertaAntesAsync(SchedulerOccurrence occurrence, SchedulerDefinition definition)
    {
        // A hora-alvo é a próxima hora cheia a partir da ocorrência + 1 min.
        var nextHour = occurrence.OccurrenceAt.AddMinutes(1);
        nextHour = new DateTime(nextHour.Year, nextHour.Month, nextHour.Day,
                                nextHour.Hour, 0, 0, nextHour.Kind);
        if (nextHour < occurrence.OccurrenceAt)
            nextHour = nextHour.AddHours(1);

        // This shares the claim with the normal time announcement. Whichever fires first
        // for a given hour wins, and the other is marked Played without audio.
        if (!TryClaimHoraCertaHour(nextHour))
        {
            await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Played, actualAt: DateTime.Now);
            return;
        }

        var tracks = await ResolveHoraCertaTracksAsync(nextHour);
        // hora+minutos juntos: UM arquivo de fato. Sem arquivo final, os pedaços seguem separados.
        tracks = await JoinHoraCertaForPlaylistAsync(tracks);
        if (tracks.Count == 0)
        {
            await _repository.UpdateOccurrenceStatusAsync(occurrence.Id, SchedulerOccurrenceStatus.Played, actualAt: DateTime.Now);
            return;
        }

        var total = tracks.Aggregate(TimeSpan.Zero, (sum, t) => sum + t.Duration);
        var overlay = AnnouncementOverlayHandler is not null && _audioEngine.IsPlaying;
        var gap = overlay ? TimeSpan.FromMilliseconds(1600) : TimeSpan.Zero;
        // Worked value: with the next hour at 10:00:00, now at 09:59:00, 8 s of tracks and overlay
        // active, the wait is 60 - 8 - 1.6 - 0.3 = 50.1 s. The extra 1.6 s applies only with
        // overlay, and the fixed 300 ms margin always applies.
        var wait = nextHour - Clock() - total - gap - TimeSpan.FromMilliseconds(300);

        var items = tracks.Select(t => new PlaylistItem
        {
            ItemType = PlaylistItemType.Audio,
            TrackId = t.Id,
            SchedulerOccurrenceId = occurrence.Id
        }).ToList();

        // The wait runs in the background so the tick is not blocked for up to an hour. Whether to
        // use overlay or the queue is decided again after the delay, because playback may have
        // changed in the meantime.
        _ = Task.Run(async () =>
        {
            try
            {
                // A negative wait, where the announcement is longer than the time left, plays at
                // once instead of throwing from Task.Delay.
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait);
                if (AnnouncementOverlayHandler is { } overlayHandler && _audioEngine.IsPlaying)
                    await overlayHandler(tracks);
                else
                    await InsertItemsIntoPlaylistAsync(items, true, occurrence.Id,
                        expiresAt: ExpiryFor(definition, occurrence));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Hora certa antes da hora: falha ao entrar no ar");
            }
        });
    }

    // helper compartilhado — arquivo da temperatura atual, importado no acervo.
    public async Task<Track?> ResolveTemperatureTrackAsync()
    {
        if (await _temperature.GetCurrentTemperatureAsync() is not { } temp) return null;

        var filePath = await _temperature.ResolveTemperatureFileAsync(temp);
        return filePath is null ? null : await _trackImportService.ImportFileAsync(filePath);
    }

    public async Task<Track?> ResolveHumidityTrackAsync()
    {
        if (await _temperature.GetCurrentHumidityAsync() is not { } hum) return null;

        var filePath = await _temperature.ResolveHumidityFileAsync(hum);
        return filePath is null ? null : await _trackImportService.ImportFileAsync(filePath);
    }

    /// <summary>Pausa e (no modo auto) retoma sozinho depois de <paramref name="duration"/>,
    /// sem mexer em mais nada.</summary>
    public async Task HoldAsync(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero) return;

        // Starting a new hold cancels the earlier resume timer. Outside Auto mode the pause is
        // never lifted here.
        _holdTimer?.Dispose();
        await _audioEngine.PauseAsync();
        _holdTimer = new System.Threading.Timer(_ =>
        {
            _holdTimer?.Dispose();
            _holdTimer = null;
            if (Mode == OperationMode.Auto)
                _ = _audioEngine.PlayAsync();
        }, null, duration, System.Threading.Timeout.InfiniteTimeSpan);
    }

    public Task<bool> StartSatelliteNowAsync(TimeSpan duration) => StartSatelliteAsync(duration);
    public void StopSatelliteNow(bool resume) => StopSatellite(resume);

    public Task SkipToNextAsync() => _audioEngine.NextAsync();

    public async Task<TimeSpan> PlayBlockNowAsync(IReadOnlyList<Track> tracks)
    {
        if (tracks.Count == 0) return TimeSpan.Zero;
        StopRelayInternal(resume: false);
        var items = tracks.Select(t => new PlaylistItem
        {
            ItemType = PlaylistItemType.Audio,
            TrackId = t.Id
        }).ToList();
        // Occurrence id 0 leaves these items out of occurrence tracking.
        await InsertItemsIntoPlaylistAsync(items, isHardTime: true, occurrenceId: 0);
        return tracks.Aggregate(TimeSpan.Zero, (sum, t) => sum + t.Duration);
    }

    /// <summary>Emissora online (relay): pausa, toca por <paramref name="duration"/> e
    /// devolve. Falhou ao conectar (stream fora do ar): devolve o que estava tocando.</summary>
    public async Task<bool> StartRelayNowAsync(string name, string url, TimeSpan duration)
    {
        if (string.IsNullOrWhiteSpace(url) || duration <= TimeSpan.Zero) return false;
        StopRelayInternal(resume: false);
        StopSatellite(resume: false);
        try
        {
            await _audioEngine.PauseAsync();
            // If the stream fails to start or throws, playback resumes in Auto mode.
            if (!await _webRadio.StartAsync(url, name))
            {
                if (Mode == OperationMode.Auto) await _audioEngine.PlayAsync();
                return false;
            }
        }
        catch (Exception ex)
        {
            _ = ex;
            if (Mode == OperationMode.Auto) await _audioEngine.PlayAsync();
            return false;
        }

        // Any earlier relay timer is replaced, so only the newest duration ends the relay.
        _webRadio.PlannedEnd = Clock().Add(duration);
        _radioTimer?.Dispose();
        _radioTimer = new Timer(_ => StopRelayInternal(resume: true),
            null, duration, Timeout.InfiniteTimeSpan);
        return true;
    }

    /// <summary>(nome, URL, fim previsto) do relay web ao vivo —
    /// null quando não há.</summary>
    public (string Name, string Url, DateTime? PlannedEnd)? CurrentRelay()
    {
        if (!_webRadio.IsActive || string.IsNullOrWhiteSpace(_webRadio.CurrentUrl)) return null;
        return (_webRadio.CurrentName ?? "Rádio", _webRadio.CurrentUrl, _webRadio.PlannedEnd);
    }

    /// <summary>Estado do relay e do satélite.</summary>
    public bool IsRelayActive => _webRadio.IsActive;
    public bool IsSatelliteActive => _lineInput.IsActive;

    public void StopRelay() => StopRelayInternal(resume: true);

    private void StopRelayInternal(bool resume)
    {
        _radioTimer?.Dispose();
        _radioTimer = null;
        // The timer is cleared even when no relay is active, so a stale timer cannot fire later.
        if (!_webRadio.IsActive) return;
        _webRadio.Stop();
        // modo auto: a programação volta sozinha, igual o satélite.
        if (resume && Mode == OperationMode.Auto)
            _ = _audioEngine.PlayAsync();
    }

    /// <summary>Entrada de linha (Satélite) como mídia: pausa o que toca, liga a
    /// placa na engine e desliga + devolve ao fim de <paramref name="duration"/>.</summary>
    private async Task<bool> StartSatelliteAsync(TimeSpan duration)
    {
        try
        {
            // On failure, playback resumes whatever the mode, unlike the relay path.
            await _audioEngine.PauseAsync();
            _lineInput.Start();
        }
        catch (Exception ex)
        {
            // nunca derruba a passada do agendador: devolve o áudio e reporta falha.
            _ = ex;
            await _audioEngine.PlayAsync();
            return false;
        }
        // o timer é gerenciado daqui (igual o da rádio web).
        _satelliteTimer?.Dispose();
        _satelliteTimer = new Timer(_ => StopSatellite(resume: true),
            null, duration, Timeout.InfiniteTimeSpan);
        return true;
    }

    private void StopSatellite(bool resume)
    {
        _satelliteTimer?.Dispose();
        _satelliteTimer = null;
        if (_lineInput.IsActive) _lineInput.Stop();
        // modo auto: a programação volta sozinha, sem esperar ninguém apertar Play —
        // mesmo que a linha não tenha entrado (stream que não conectou, sinal do agendador).
        if (resume && Mode == OperationMode.Auto)
            _ = _audioEngine.PlayAsync();
    }


    /// <summary>Arquivos da hora certa que valem neste disparo, lidos da pasta padrão
    /// da hora certa (subpastas incluídas) e importados no acervo.</summary>
    public async Task<List<Track>> ResolveHoraCertaTracksAsync(DateTime at)
    {
        var result = new List<Track>();
        string? defaultFolder = HoraCertaDefaultFolder();
        if (string.IsNullOrWhiteSpace(defaultFolder) || !Directory.Exists(defaultFolder))
            return result;

        foreach (var file in HoraCertaFiles(
            Directory.EnumerateFiles(defaultFolder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToList(), at))
        {
            var track = await _trackImportService.ImportFileAsync(file, null);
            if (track is not null) result.Add(track);
        }

        return result;
    }

    /// <summary>Hora + minutos juntos: concatena os pedaços num WAV e devolve ele
    /// como UM Track. Sem arquivo final (falha ao juntar ou importar): mantém os
    /// pedaços separados.</summary>
    private async Task<List<Track>> JoinHoraCertaForPlaylistAsync(List<Track> parts)
    {
        // Zero or one part needs no joining.
        if (parts.Count <= 1) return parts;

        try
        {
            string dir = JoinedAnnouncementsFolder();
            System.IO.Directory.CreateDirectory(dir);
            string path = Path.Combine(
                dir,
                $"hora-{DateTime.Now:HHmmss}-{Guid.NewGuid().ToString("N")[..6]}.wav");
            await Task.Run(() => AudioJoiner.JoinToWav(parts.Select(p => p.FilePath).ToList(), path));

            var track = await _trackImportService.ImportFileAsync(path);
            if (track is not null) return [track];
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Hora certa: falha ao juntar hora+minutos num arquivo só");
        }

        return parts;
    }

    /// <summary>Arquivos bons para a hora certa (puro, testável).
    /// Preferência: na hora cheia, o arquivo exato da hora (HRSxx_O). Depois HRSxx
    /// seguido do MINxx do minuto, quando houver. Por fim, um arquivo cujo nome começa
    /// com a hora. Jingle de hora entra na frente quando existir e houver algo a tocar.</summary>
    public static List<string> HoraCertaFiles(IReadOnlyList<string> files, DateTime at)
    {
        var audio = files.Where(f => HoraCertaExtensions.Contains(
            Path.GetExtension(f).ToLowerInvariant())).ToList();

        // guarda contra prefixo: StartsWith(nome) pegaria HRS1 no prefixo do HRS10
        string? Named(string name) => audio.FirstOrDefault(
            f => string.Equals(Path.GetFileNameWithoutExtension(f), name,
                StringComparison.OrdinalIgnoreCase));

        var hh = at.Hour.ToString("D2");
        var mm = at.Minute.ToString("D2");
        var jingle = Named("TIME_JINGLE") ?? Named("VINHETA_HORA") ?? Named("VINHETA HORA");

        List<string> WithJingle(List<string> list)
        {
            // The jingle is added only in front of a non-empty list, so it never plays alone.
            if (jingle is not null && list.Count > 0)
                list.Insert(0, jingle);
            return list;
        }

        // The exact-hour file is used only at minute 0. Otherwise the hour file plus the minute
        // file is used, then any file starting with the hour.
        if (at.Minute == 0 && Named($"HRS{hh}_O") is { } exactHour)
            return WithJingle([exactHour]);

        if (Named($"HRS{hh}") is { } legacyHour)
        {
            var parts = new List<string> { legacyHour };
            var legacyMin = Named($"MIN{mm}");
            if (legacyMin is not null) parts.Add(legacyMin);
            return WithJingle(parts);
        }

        if (audio.FirstOrDefault(f =>
                Path.GetFileName(f).StartsWith(hh, StringComparison.OrdinalIgnoreCase)) is { } literal)
            return WithJingle([literal]);  // conjunto gravado pelo operador na mão

        return new List<string>();
    }

    private async Task<List<PlaylistItem>> BuildPlaylistItemsAsync(SchedulerDefinition definition, int occurrenceId)
    {
        var items = new List<PlaylistItem>();
        var (campaignId, clientId) = ExtractCommercialLink(definition);

        if (definition.ItemType == SchedulerItemType.Playlist
            || definition.ItemType == SchedulerItemType.InternalPlaylistBlock)
        {
            if (definition.TargetId is not int playlistId) return items;

            // agenda uma playlist/bloco: faixas e comandos, na ordem da playlist.
            var blockItems = await _playlistRepository.GetItemsAsync(playlistId);
            foreach (var item in blockItems)
            {
                if (item.ItemType == PlaylistItemType.Audio && item.TrackId is not null)
                    items.Add(new PlaylistItem
                    {
                        ItemType = PlaylistItemType.Audio,
                        TrackId = item.TrackId,
                        SchedulerOccurrenceId = occurrenceId,
                        CampaignId = campaignId,
                        ClientId = clientId
                    });
                else if (item.ItemType == PlaylistItemType.Command && !string.IsNullOrWhiteSpace(item.CommandPayload))
                    items.Add(new PlaylistItem
                    {
                        ItemType = PlaylistItemType.Command,
                        TrackId = item.TrackId,
                        CommandPayload = item.CommandPayload,
                        SchedulerOccurrenceId = occurrenceId,
                        CampaignId = campaignId,
                        ClientId = clientId
                    });
            }
        }
        else if (definition.ItemType == SchedulerItemType.Sequence)
        {
            if (definition.TargetId is not int seqId) return items;

            // as próximas faixas da sequência de listas.
            foreach (var track in await _seqLists.TakeNextAsync(seqId, ListCount(definition.TargetPayload)))
                items.Add(new PlaylistItem
                {
                    ItemType = PlaylistItemType.Audio,
                    TrackId = track.Id,
                    SchedulerOccurrenceId = occurrenceId
                });
        }
        else if (definition.TargetId is int trackId)
        {
            // demais tipos: TargetId é a faixa a tocar.
            items.Add(new PlaylistItem
            {
                ItemType = PlaylistItemType.Audio,
                TrackId = trackId,
                SchedulerOccurrenceId = occurrenceId,
                CampaignId = campaignId,
                ClientId = clientId
            });
        }

        return items;
    }

    /// <summary>Quantas músicas a sequência de listas entrega por disparo —
    /// da definição, padrão 1.</summary>
    public static int ListCount(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return 1;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            return doc.RootElement.TryGetProperty("count", out var c)
                   && c.TryGetInt32(out var n)
                       ? Math.Clamp(n, 0, 500)
                       : 1;
        }
        catch (JsonException) { return 1; }
    }

    private static (int? campaignId, int? clientId) ExtractCommercialLink(SchedulerDefinition definition)
    {
        if (definition.ItemType != SchedulerItemType.CommercialCampaign || string.IsNullOrWhiteSpace(definition.TargetPayload))
            return (null, null);

        try
        {
            using var doc = JsonDocument.Parse(definition.TargetPayload);
            // A non-integer property throws InvalidOperationException, not JsonException, so it is
            // not caught here.
            int? campaignId = doc.RootElement.TryGetProperty("campaignId", out var campaignEl) ? campaignEl.GetInt32() : null;
            int? clientId = doc.RootElement.TryGetProperty("clientId", out var clientEl) ? clientEl.GetInt32() : null;
            return (campaignId, clientId);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>Intervalo mínimo (minutos) entre exibições de um mesmo comercial cliente
    /// — gravado no <see cref="SchedulerDefinition.TargetPayload"/> junto do alvo.
    /// 0 = sem restrição.</summary>
    private static int ExtractMinIntervalMinutes(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return 0;

        try
        {
            using var doc = JsonDocument.Parse(payload);
            return doc.RootElement.TryGetProperty("minIntervalMinutes", out var el)
                ? el.GetInt32()
                : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    // occurrence linked to a playlist item begins playing → mark Played.
    private void OnTrackStarted(object? sender, TrackStartedEventArgs e)
    {
        int? occurrenceId = null;
        lock (_lock)
        {
            // The entry is removed on first start, so a replay does not mark the occurrence again.
            if (e.Item.PlaylistItemId is int itemId && _playlistItemToOccurrence.TryGetValue(itemId, out var occId))
            {
                occurrenceId = occId;
                _playlistItemToOccurrence.Remove(itemId);
            }
        }

        if (occurrenceId is int aOccId)
            _ = _repository.UpdateOccurrenceStatusAsync(aOccId, SchedulerOccurrenceStatus.Played, actualAt: DateTime.Now);
    }

    public void Dispose()
    {
        _audioEngine.TrackStarted -= OnTrackStarted;
        _tickTimer?.Dispose();
        _satelliteTimer?.Dispose();
        _radioTimer?.Dispose();
        _holdTimer?.Dispose();
    }
}
