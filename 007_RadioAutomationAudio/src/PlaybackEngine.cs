/*
 * Every public command and every timer tick go through Run. Run changes the engine state under one
 * lock while it collects events and the decks to add to or retire from the bus; once the lock is
 * released it applies the volumes, updates the bus and raises the events. ResolveNext picks the
 * following item: an injected block, the cued item, the next item in the main queue, or a wrap.
 * StartNext tries candidates until one opens, and Switch builds its Deck, hands the previous deck
 * on and reports its end through EndItem. A deck moves from the added list to on air, then to
 * outgoing while its ramp lasts, and finally to retired, where Run disposes it. Pause and stop are
 * fade-out ramps on the on-air deck that FinishFade acts on when they end.
 */
using RadioAutomation.Audio.Internal;
using RadioAutomation.Core;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using Serilog;

namespace RadioAutomation.Audio;

/// <summary>
/// Motor de reprodução da lista no ar: dois decks (o que está no ar e o que entra na mixagem) sobre
/// o <see cref="MasterBus"/>, com crossfade automático, transporte, blocos de evento injetados e
/// duck da música. Um tick de 100 ms faz as rampas, os pontos de mixagem, o detector de silêncio e
/// o de fim de música, e publica a posição.
///
/// Os eventos saem na thread do tick (ou de quem chamou), fora do lock do motor.
/// </summary>
public sealed class PlaybackEngine : IAudioEngine, IDisposable
{
    /// <summary>
    /// Gains and mix points are evaluated only once per tick, so volume changes in steps of this
    /// period and a mix point can start up to one period after its exact time.
    /// </summary>
    private const int TickIntervalMs = 100;

    private readonly MasterBus _bus;
    private readonly LoudnessService _loudness;
    private readonly Timer _timer;
    private readonly object _lock = new();
    /// <summary>
    /// Only OnTick takes this lock, and it is separate from _lock, so a tick that arrives while the
    /// previous one still runs is dropped instead of queued behind it.
    /// </summary>
    private readonly object _tickGate = new();

    /// <summary>
    /// SetQueue replaces this list whole. ResolveNext finds items by Id, so the deck on air keeps
    /// playing whatever list is set.
    /// </summary>
    private List<PlaylistItem> _queue = [];
    /// <summary>
    /// Pending injected items in play order. ResolveNext always takes index 0 before any main-queue
    /// item, and removes it on commit.
    /// </summary>
    private readonly List<PlaylistItem> _injected = [];
    /// <summary>
    /// Null after a stop, which makes PlayAsync start the next item instead of resuming.
    /// </summary>
    private Deck? _current;
    /// <summary>
    /// Decks fading out under a crossfade. Step moves each one to _retired when its ramp ends.
    /// </summary>
    private readonly List<Deck> _outgoing = [];
    /// <summary>
    /// Decks that Run must take off the bus and dispose. Run empties this list on every call, as it
    /// does _added below with the decks it puts on the bus.
    /// </summary>
    private readonly List<Deck> _retired = [];
    private readonly List<Deck> _added = [];
    /// <summary>
    /// ResolveNext continues after the item with this Id. Injected items never set it, so after a
    /// block the main list resumes where it left off.
    /// </summary>
    private int? _lastMainItemId;
    /// <summary>
    /// Set by SetNext. It is taken after injected items and before the normal order, then cleared
    /// on commit.
    /// </summary>
    private int? _cuedNextId;
    /// <summary>
    /// Only NextInfo reads this, and then reports no next item. A new deck, SetNext or
    /// PlayItemNowAsync clears it.
    /// </summary>
    private bool _noNext;

    // Fade do deck no ar que termina em pausa ou parada, e quem espera por ele.
    private AfterFade _afterFade;
    /// <summary>
    /// Tasks handed out by PauseAsync and StopAsync. FinishFade, CancelFade, resuming in PlayAsync
    /// and Dispose all complete them.
    /// </summary>
    private readonly List<TaskCompletionSource> _fadeWaiters = [];
    /// <summary>
    /// When paused, _current and its position stay on the bus with the output paused. _isPlaying is
    /// false both when paused and when stopped.
    /// </summary>
    private bool _paused;
    private volatile bool _isPlaying;

    /// <summary>
    /// Multiplier that Run applies on top of every deck's fade gain; 1 means no duck. The four
    /// fields below it describe the ramp UpdateDuck follows.
    /// </summary>
    private float _duckGain = 1f;
    private float _duckFrom = 1f;
    private float _duckTo = 1f;
    private DateTime _duckStartUtc;
    private int _duckMs;
    /// <summary>
    /// Release time remembered from the last RequestDuck, for ReleaseDuck to use. It stays 500 ms
    /// until a duck is requested.
    /// </summary>
    private int _duckReleaseMs = 500;
    private volatile bool _isDucked;

    private int _crossfadeMs = 3000;
    private int _fadeOutMs = 2000;
    private int _nextFadeMs = 3000;
    private int _stopFadeMs = 1500;
    private int _pauseFadeMs = 800;
    /// <summary>
    /// Zero turns the silence skip off, since CheckTransition consults the gate only when this is
    /// above zero.
    /// </summary>
    private int _silenceSeconds;
    private int _endDetectSeconds;
    private IReadOnlyList<string> _noMixFolders = [];
    private IReadOnlyList<string> _noMixWords = [];
    private readonly SilenceGate _silenceGate = new();
    /// <summary>
    /// Replaced rather than reconfigured when the sensitivity changes, so any state it has
    /// accumulated starts over.
    /// </summary>
    private EndOfSongDetector _endDetector = new();
    /// <summary>
    /// Written by the bus's LevelMeasured handler on whatever thread raises it, and read by the
    /// tick without the lock.
    /// </summary>
    private volatile float _lastLevel;

    public PlaybackEngine(MasterBus masterBus, LoudnessService loudness)
    {
        _bus = masterBus;
        _loudness = loudness;
        _bus.LevelMeasured += level => _lastLevel = level;
        // The timer runs from construction, before any queue is set. While nothing is on air, Step
        // only advances the duck and the outgoing decks.
        _timer = new Timer(OnTick, null, TickIntervalMs, TickIntervalMs);
    }

    public event EventHandler<TrackStartedEventArgs>? TrackStarted;
    public event EventHandler<TrackEndedEventArgs>? TrackEnded;
    public event EventHandler<PlaybackPositionChangedEventArgs>? PositionChanged;
    public event EventHandler<ListWrappedEventArgs>? ListWrapped;
    public event EventHandler? InjectionFinished;
    public event EventHandler<AudioEngineErrorEventArgs>? ErrorOccurred;

    /// <summary>Lido sem lock: a vigia consulta mesmo com a thread de áudio parada.</summary>
    public bool IsPlaying => _isPlaying;

    public bool IsDucked => _isDucked;

    public bool IsLoopEnabled { get; private set; }

    public bool IsStopAfterCurrentEnabled { get; private set; }

    public bool SupportsSmoothFade => true;

    public ListMode ListMode { get; set; }

    public float MasterVolume
    {
        get => _bus.MasterVolume;
        set => _bus.MasterVolume = value;
    }

    public NowPlayingInfo? OnAir
    {
        get
        {
            lock (_lock)
            {
                return _current is null ? null : Info(_current);
            }
        }
    }

    public NowPlayingInfo? Next
    {
        get
        {
            lock (_lock)
            {
                // A peek: ResolveNext is called without commit, so reading Next never consumes an
                // injected item or moves the queue position.
                return NextInfo();
            }
        }
    }

    public string? CurrentOutputDeviceId => _bus.CurrentOutputDeviceId;

    public IReadOnlyList<AudioOutputDeviceInfo> GetAvailableOutputDevices() => _bus.GetOutputDevices();

    public void SetOutputDevice(string deviceId) => _bus.OpenDevice(deviceId);

    public (float Left, float Right) ReadPeakLevels() => _bus.ReadPeakLevels();

    public (float Left, float Right) ReadRmsLevels() => _bus.ReadRmsLevels();

    // ---- Transporte ----

    public Task PlayAsync()
    {
        Run((now, events) =>
        {
            // With nothing on air, the next item starts at full gain because there is no deck to
            // fade against.
            if (_current is null)
            {
                StartNext(0, completedNormally: true, now, events);
                return;
            }

            // Pausado, ou saindo em fade para pausa/parada: volta ao ar do ponto onde está.
            if (_paused || _afterFade != AfterFade.None)
            {
                _paused = false;
                _afterFade = AfterFade.None;
                // Callers still awaiting PauseAsync or StopAsync see their task complete, although
                // the pause or stop did not happen.
                ReleaseFadeWaiters();
                _current.Source.Output.IsPaused = false;
                // The fade-in starts from the deck's present gain. Resuming halfway through a stop
                // fade, at gain 0.5, rises from 0.5 to 1 over the pause fade time instead of
                // jumping.
                _current.Ramp = new Ramp(true, FadeCurve.Linear, now, _pauseFadeMs, _current.Gain);
                _isPlaying = true;
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// The returned task completes when the fade ends or is cancelled, not when the call returns.
    /// </summary>
    public Task PauseAsync() => FadeCurrent(AfterFade.Pause, _pauseFadeMs);

    public Task StopAsync() => FadeCurrent(AfterFade.Stop, _stopFadeMs);

    /// <summary>
    /// The same stop fade, but the caller does not wait for it.
    /// </summary>
    public void RequestFadeOut(int? fadeMs = null) => _ = FadeCurrent(AfterFade.Stop, fadeMs ?? _fadeOutMs);

    public Task NextAsync()
    {
        Run((now, events) =>
        {
            if (_current is null)
                return;

            // A paused deck is silent, so the switch cuts instead of crossfading.
            var fadeMs = _paused ? 0 : _nextFadeMs;
            // Drops any pending pause or stop, so FinishFade will not act on the deck being
            // replaced.
            CancelFade();
            // With nothing left to play, the current item fades out to a stop over the same time.
            if (!StartNext(fadeMs, completedNormally: false, now, events))
                BeginFade(AfterFade.Stop, fadeMs, now, events);
        });
        return Task.CompletedTask;
    }

    public Task PlayItemNowAsync(int playlistItemId)
    {
        Run((now, events) =>
        {
            // The main queue is searched first, so an Id present in both lists is treated as a
            // main item.
            var main = _queue.FirstOrDefault(i => i.Id == playlistItemId);
            var injected = main is null ? _injected.FirstOrDefault(i => i.Id == playlistItemId) : null;
            var item = main ?? injected;
            if (item?.Track is null)
                return;

            // A main item becomes the queue position, so the list continues with the item after
            // it. An injected item is just taken out of the block.
            if (injected is not null)
                _injected.Remove(injected);
            else
                _lastMainItemId = item.Id;
            _cuedNextId = null;
            _noNext = false;

            // With nothing on air or the deck paused, there is nothing to crossfade from, so the
            // new item starts at full gain.
            var fadeMs = _current is null || _paused ? 0 : _nextFadeMs;
            CancelFade();
            // Um arquivo que não abre é pulado, como em StartNext: segue o que vem depois dele.
            if (!Switch(item, injected is not null, fadeMs, completedNormally: false, now, events))
                StartNext(fadeMs, completedNormally: false, now, events);
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// If the Id of the last main item is missing from the new list, ResolveNext loses its
    /// reference and restarts from the first Pending item.
    /// </summary>
    public void SetQueue(IReadOnlyList<PlaylistItem> items)
    {
        lock (_lock)
        {
            // O item no ar continua tocando; a lista nova só muda o que vem depois dele.
            _queue = items.ToList();
        }
    }

    public void SetNext(int playlistItemId)
    {
        lock (_lock)
        {
            // No check is made here. ResolveNext skips an Id that is absent or has no track, falls
            // back to the normal order, and keeps the cue.
            _cuedNextId = playlistItemId;
            _noNext = false;
        }
    }

    public void RequestNoNext()
    {
        lock (_lock)
        {
            _cuedNextId = null;
            _noNext = true;
        }
    }

    public void InjectAfterCurrent(IReadOnlyList<PlaylistItem> items, bool playNow)
    {
        Run((now, events) =>
        {
            // Items without a track are dropped, so a block made only of such items changes
            // nothing.
            var block = items.Where(i => i.Track is not null).ToList();
            if (block.Count == 0)
                return;

            if (playNow)
            {
                // Inserted ahead of any block already waiting, so the new items play first and in
                // their own order.
                _injected.InsertRange(0, block);
                var fadeMs = _current is null || _paused ? 0 : _nextFadeMs;
                CancelFade();
                // The first item of the block starts now, crossfading over the next-track fade
                // unless nothing plays or the deck is paused.
                StartNext(fadeMs, completedNormally: false, now, events);
            }
            else
            {
                // Appended behind any waiting block. It plays at the next transition because
                // ResolveNext prefers injected items.
                _injected.AddRange(block);
            }
        });
    }

    public void CancelInjected()
    {
        lock (_lock)
        {
            _injected.Clear();
            // O item do evento no ar termina normalmente e a lista principal continua depois dele.
            if (_current is not null)
                _current.Injected = false;
        }
    }

    public void RequestDuck(float targetVolume, int fadeToMs = 300, int releaseMs = 500)
    {
        // targetVolume é o volume alvo da música, de 0 a 1.
        Run((now, _) =>
        {
            // Out-of-range targets are clamped, so 1.4 becomes 1. The ramp starts from the present
            // duck gain, so a new duck during a release continues without a jump.
            StartDuckRamp(Math.Clamp(targetVolume, 0f, 1f), fadeToMs, now);
            _duckReleaseMs = releaseMs;
            _isDucked = true;
        });
    }

    public void ReleaseDuck()
    {
        Run((now, _) =>
        {
            // Returns to full level over the release time given by the last RequestDuck.
            StartDuckRamp(1f, _duckReleaseMs, now);
            _isDucked = false;
        });
    }

    public void SeekTo(TimeSpan position)
    {
        lock (_lock)
        {
            if (_current is null)
                return;
            var reader = _current.Source.Reader;
            // The new position is clamped into 0..TotalTime of the reader.
            reader.CurrentTime = position < TimeSpan.Zero ? TimeSpan.Zero : position > reader.TotalTime ? reader.TotalTime : position;
            // Both detectors are cleared so measurements made before the jump cannot trigger after
            // it.
            _endDetector.Reset();
            _silenceGate.Reset();
        }
    }

    public void SeekRelative(TimeSpan delta)
    {
        lock (_lock)
        {
            if (_current is null)
                return;
            // This calls SeekTo while already holding the lock, which works because lock is
            // reentrant. At 10 s, a delta of -30 s lands at 0.
            SeekTo(_current.Source.Reader.CurrentTime + delta);
        }
    }

    public void ToggleLoop()
    {
        lock (_lock)
        {
            // Loop replays the same item at its end and also suppresses early mixing in
            // CheckTransition.
            IsLoopEnabled = !IsLoopEnabled;
        }
    }

    public void ToggleStopAfterCurrent()
    {
        lock (_lock)
        {
            // This also suppresses early mixing. CheckTransition turns it off again once it has
            // stopped.
            IsStopAfterCurrentEnabled = !IsStopAfterCurrentEnabled;
        }
    }

    // ---- Configuração ----

    public void ConfigureMixing(int crossfadeMs, int fadeOutMs, int nextFadeMs)
    {
        // Negative values become 0, which turns that fade into a cut. These setters take no lock,
        // and the values are read when the next fade or mix point is computed.
        _crossfadeMs = Math.Max(0, crossfadeMs);
        _fadeOutMs = Math.Max(0, fadeOutMs);
        _nextFadeMs = Math.Max(0, nextFadeMs);
    }

    public void ConfigureStopFade(int ms) => _stopFadeMs = Math.Max(0, ms);

    public void ConfigurePauseFade(int ms) => _pauseFadeMs = Math.Max(0, ms);

    /// <summary>Pula para o próximo depois de <paramref name="seconds"/> de silêncio; 0 desliga.</summary>
    public void ConfigureSilenceSkip(int seconds) => _silenceSeconds = Math.Max(0, seconds);

    /// <summary>Janela final (em segundos) em que o fim de música antecipa a próxima; 0 desliga.</summary>
    public void ConfigureEndDetector(int seconds) => _endDetectSeconds = Math.Max(0, seconds);

    /// <summary>Sensibilidade 1..30: nível abaixo do qual o final conta como fim (1 = 0,01).</summary>
    public void ConfigureEndDetectorSensitivity(int level)
    {
        lock (_lock)
        {
            // The level is divided by 100 with a minimum of 1, so 5 gives 0.05, and 0 or less
            // gives 0.01. Only the lower bound is enforced here.
            _endDetector = new EndOfSongDetector(Math.Max(1, level) / 100f);
        }
    }

    /// <summary>
    /// The int preset is cast to ProcessorPreset as given.
    /// </summary>
    public void ConfigureProcessor(int preset, int gain) => _bus.Processor.Configure((ProcessorPreset)preset, gain);

    public void ConfigureNoMix(IReadOnlyList<string> folders, IReadOnlyList<string> words)
    {
        _noMixFolders = folders.ToList();
        _noMixWords = words.ToList();
    }

    // ---- Tick ----

    private void OnTick(object? state)
    {
        // Um tick que ainda não terminou (thread de áudio ocupada) faz o seguinte ser pulado.
        if (!Monitor.TryEnter(_tickGate))
            return;
        try
        {
            Run(Step);
        }
        catch (Exception ex)
        {
            // The exception is logged and goes no further, so it never leaves the timer callback
            // and the next tick runs normally.
            Log.Error(ex, "Motor de áudio: erro no tick");
        }
        finally
        {
            Monitor.Exit(_tickGate);
        }
    }

    private void Step(DateTime now, List<Action> events)
    {
        // The duck is updated first, so Run applies this tick's duck level to every deck.
        UpdateDuck(now);

        // Iterates over a copy because finished decks are removed from _outgoing inside the loop.
        foreach (var deck in _outgoing.ToList())
        {
            deck.Gain = deck.Ramp!.GainAt(now);
            if (deck.Ramp.IsDone(now))
            {
                // Only moved here; Run takes the deck off the bus and disposes it after the lock.
                _outgoing.Remove(deck);
                _retired.Add(deck);
            }
        }

        var current = _current;
        if (current is null)
            return;

        // The ramp is either a fade-in (crossfade or resume) or a pause or stop fade. When it
        // ends, FinishFade acts on _afterFade, which is None after a fade-in.
        if (current.Ramp is { } ramp)
        {
            current.Gain = ramp.GainAt(now);
            if (ramp.IsDone(now))
            {
                current.Ramp = null;
                FinishFade(events);
            }
        }

        // Re-read because FinishFade may have stopped the engine and cleared _current. Transitions
        // are not checked while paused or during a pause or stop fade.
        if (_current is not null && _isPlaying && _afterFade == AfterFade.None)
            CheckTransition(now, events);

        // Position is published on every tick while a deck exists, including while paused.
        if (_current is { } onAir)
        {
            var args = new PlaybackPositionChangedEventArgs { OnAir = Info(onAir), Next = NextInfo() };
            events.Add(() => PositionChanged?.Invoke(this, args));
        }
    }

    private void CheckTransition(DateTime now, List<Action> events)
    {
        var current = _current!;
        var source = current.Source;

        if (source.HasReachedEnd)
        {
            // Loop reopens the same item on a new deck with no crossfade. The repeat is reported
            // as a completed play followed by a new start.
            if (IsLoopEnabled)
            {
                Switch(current.Item, current.Injected, 0, completedNormally: true, now, events);
                return;
            }
            if (IsStopAfterCurrentEnabled)
            {
                // Cleared so the setting applies to one stop only.
                IsStopAfterCurrentEnabled = false;
                StopNow(completedNormally: true, events);
                return;
            }
            // At the real end the next item starts with no fade. With nothing left, the engine
            // stops.
            if (!StartNext(0, completedNormally: true, now, events))
                StopNow(completedNormally: true, events);
            return;
        }

        // Both modes wait for the real end, so no early mix point is taken.
        if (IsLoopEnabled || IsStopAfterCurrentEnabled)
            return;

        // Peek only. StartNext commits the item later by resolving it again.
        var next = ResolveNext(commit: false, out _);
        // Um item curto dá a cada mixagem no máximo um terço do que tem: o meio dele toca inteiro.
        var mixMs = Math.Min(MixMsFor(current.Item.Track!, next?.Item.Track), Math.Min(current.LengthMs, LengthMs(next?.Item.Track)) / 3);
        // Example: with a 3000 ms crossfade, 6000 ms on air and 240000 ms next, the limit is
        // min(3000, 6000 / 3 = 2000) = 2000. The mix starts on the first tick with 2000 ms or less
        // remaining. With no next item, mixing is skipped.
        if (next is not null && mixMs > 0 && source.RemainingMs <= mixMs)
        {
            // A faixa mais curta que o crossfade mixa só no tempo que lhe resta.
            StartNext((int)Math.Max(0, source.RemainingMs), completedNormally: true, now, events);
            return;
        }

        var level = _lastLevel;
        // The silence gate is reached only when no mix point fired this tick. A skip caused by
        // silence counts as not completed normally.
        if (_silenceSeconds > 0 && _silenceGate.Update(level, now, _silenceSeconds))
        {
            Log.Warning("Silêncio por {Seconds}s em {Title}: pulando para o próximo", _silenceSeconds, current.Item.Track!.Title);
            if (!StartNext(0, completedNormally: false, now, events))
                StopNow(completedNormally: false, events);
            return;
        }

        // The detector gets its window in milliseconds and the mix length. When it fires, the next
        // item enters with the same crossfade a mix point would use.
        if (next is not null && _endDetector.ShouldStartNext(level, source.RemainingMs, _endDetectSeconds * 1000, mixMs, now))
            StartNext(mixMs, completedNormally: true, now, events);
    }

    /// <summary>Ponto de mixagem: a sobreposição do nome do arquivo ("~N.N"), o fade de saída da
    /// faixa ou o crossfade configurado; 0 quando a faixa no ar ou a próxima é "sem mixar" (toca até
    /// o fim).</summary>
    private int MixMsFor(Track current, Track? next)
    {
        // A no-mix item on either side gives mixMs 0, so the item plays until HasReachedEnd.
        if (IsNoMix(current) || (next is not null && IsNoMix(next)))
            return 0;
        // A FadeOutMs of 0 or less falls back to the configured crossfade.
        return TrackNaming.OverlapMs(current.FilePath) ?? (current.FadeOutMs > 0 ? current.FadeOutMs : _crossfadeMs);
    }

    /// <summary>Duração tocável de uma faixa ainda não aberta; sem duração conhecida ou sem o arquivo
    /// (será pulada), não limita.</summary>
    private static int LengthMs(Track? track) =>
        track is { DurationMs: > 0 } && File.Exists(track.FilePath) ? (track.CueOutMs ?? track.DurationMs) - track.CueInMs : int.MaxValue;

    private bool IsNoMix(Track track)
    {
        var path = track.FilePath;
        var name = Path.GetFileNameWithoutExtension(path);
        foreach (var folder in _noMixFolders)
        {
            // The separator at the end is normalized, so a folder "X\Vinhetas" matches files
            // inside it but not "X\VinhetasExtra\a.mp3". Case is ignored.
            var prefix = folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // Words are matched against the file name without its extension, ignoring case.
        return _noMixWords.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    // ---- Troca de decks ----

    /// <summary>Próximo item: bloco injetado, o item marcado como próximo, ou o que segue o último
    /// item da lista principal; no fim da lista volta ao começo nos modos que repetem.</summary>
    private (PlaylistItem Item, bool Injected)? ResolveNext(bool commit, out bool wrapped)
    {
        // With commit false every list and position stays untouched; with commit true the returned
        // item is consumed.
        wrapped = false;
        if (_injected.Count > 0)
        {
            var injected = _injected[0];
            if (commit)
                _injected.RemoveAt(0);
            return (injected, true);
        }

        // A cued Id whose item is gone or has no track is passed over without being cleared.
        if (_cuedNextId is int cuedId && _queue.FirstOrDefault(i => i.Id == cuedId && i.Track is not null) is { } cued)
        {
            if (commit)
            {
                _cuedNextId = null;
                _lastMainItemId = cued.Id;
            }
            return (cued, false);
        }

        // Example: in queue [A, B, C] with B last played, start is 2, so C comes next.
        var start = _lastMainItemId is int lastId ? _queue.FindIndex(i => i.Id == lastId) + 1 : 0;
        // Sem referência (nada tocou ou o item saiu da lista): o primeiro que ainda aguarda.
        if (start == 0)
        {
            // With no Pending item, start is set past the end, so the search below finds nothing
            // and only a wrap can supply an item.
            start = _queue.FindIndex(i => i.Status == PlaylistItemStatus.Pending);
            if (start < 0)
                start = _queue.Count;
        }

        // Items without a track are skipped. FindIndex accepts a start equal to the list length
        // and then returns -1.
        var index = _queue.FindIndex(start, i => i.Track is not null);
        // Only these three modes wrap. In [A, B, C] with C last played, the search restarts at A
        // and wrapped becomes true.
        if (index < 0 && ListMode is ListMode.Repeat or ListMode.TelevisionTail or ListMode.TelevisionServices)
        {
            index = _queue.FindIndex(i => i.Track is not null);
            wrapped = index >= 0;
        }
        if (index < 0)
            return null;

        var item = _queue[index];
        if (commit)
            _lastMainItemId = item.Id;
        return (item, false);
    }

    /// <summary>Resolve o próximo e entra com ele; um arquivo que não abre é pulado com aviso.</summary>
    private bool StartNext(int crossfadeMs, bool completedNormally, DateTime now, List<Action> events)
    {
        // Each failed attempt has already committed its item, so the next attempt tries the
        // following one. The bound ends the loop when every file fails, including in modes that
        // would otherwise keep wrapping.
        var attempts = _queue.Count + _injected.Count + 1;
        for (var i = 0; i < attempts; i++)
        {
            var next = ResolveNext(commit: true, out var wrapped);
            if (next is null)
                return false;
            if (!Switch(next.Value.Item, next.Value.Injected, crossfadeMs, completedNormally, now, events))
                continue;
            if (wrapped)
            {
                // Depois do fim do último item e antes do início do primeiro.
                var args = new ListWrappedEventArgs { Shuffled = false, OrderedItemIds = _queue.Select(q => q.Id).ToList() };
                // Switch has just added TrackStarted as the last event. Inserting before it puts
                // ListWrapped after the previous item's TrackEnded.
                events.Insert(events.Count - 1, () => ListWrapped?.Invoke(this, args));
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// When the file cannot be opened, it returns false before any state changes, so the previous
    /// deck stays on air.
    /// </summary>
    private bool Switch(PlaylistItem item, bool injected, int crossfadeMs, bool completedNormally, DateTime now, List<Action> events)
    {
        Deck deck;
        try
        {
            var track = item.Track!;
            deck = new Deck(new DeckSampleSource(track, item.Id, _loudness.GainFor(track)), item, injected);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Motor de áudio: não foi possível abrir {File}", item.Track?.FilePath);
            var args = new AudioEngineErrorEventArgs { Message = $"Não foi possível tocar \"{item.Track?.Title}\": {ex.Message}" };
            events.Add(() => ErrorOccurred?.Invoke(this, args));
            // The caller decides what follows: StartNext tries another item, and PlayItemNowAsync
            // falls back to StartNext.
            return false;
        }

        // The crossfade is capped at a third of the new deck's playable length, so a 4500 ms
        // jingle allows at most 1500 ms.
        crossfadeMs = Math.Min(crossfadeMs, deck.LengthMs / 3);
        var old = _current;
        if (old is not null)
        {
            // The old deck fades with an equal-power curve from its present gain. When paused or
            // with no crossfade, it goes straight to _retired and leaves the bus at the end of
            // Run.
            if (crossfadeMs > 0 && !_paused)
            {
                old.Ramp = new Ramp(false, FadeCurve.EqualPower, now, crossfadeMs, old.Gain);
                _outgoing.Add(old);
            }
            else
            {
                _retired.Add(old);
            }
            // The old item is reported as ended when the switch begins, not when its fade
            // finishes.
            EndItem(old, completedNormally, nextIsInjected: injected, events);
        }

        // This reads _paused before it is cleared below. The new deck enters from 0 only when an
        // audible old deck fades against it.
        deck.Gain = crossfadeMs > 0 && old is not null && !_paused ? 0f : 1f;
        if (deck.Gain < 1f)
            deck.Ramp = new Ramp(true, FadeCurve.EqualPower, now, crossfadeMs, 0f);
        // The duck is applied from the start, so a deck entering during a duck is already lowered.
        deck.Source.VolumeProvider.Volume = deck.Gain * _duckGain;
        _added.Add(deck);
        deck.Source.Output.IsPaused = false;

        _current = deck;
        _paused = false;
        _noNext = false;
        _isPlaying = true;
        // The new item begins with fresh silence and end-of-song detectors.
        _silenceGate.Reset();
        _endDetector.Reset();

        var started = new TrackStartedEventArgs { Item = Info(deck) };
        events.Add(() => TrackStarted?.Invoke(this, started));
        return true;
    }

    private void EndItem(Deck deck, bool completedNormally, bool nextIsInjected, List<Action> events)
    {
        var ended = new TrackEndedEventArgs { PlaylistItemId = deck.Item.Id, CompletedNormally = completedNormally };
        events.Add(() => TrackEnded?.Invoke(this, ended));
        // Fires once, when the last item of a block ends and a main item follows. Ending the first
        // of two injected items raises nothing; ending the second does.
        if (deck.Injected && !nextIsInjected && _injected.Count == 0)
            events.Add(() => InjectionFinished?.Invoke(this, EventArgs.Empty));
    }

    private void StopNow(bool completedNormally, List<Action> events)
    {
        if (_current is null)
            return;
        // The deck leaves the bus in Run. With _current null, the next PlayAsync starts the
        // following item instead of resuming.
        _retired.Add(_current);
        EndItem(_current, completedNormally, nextIsInjected: false, events);
        _current = null;
        _paused = false;
        _isPlaying = false;
    }

    // ---- Fades de pausa e parada ----

    private Task FadeCurrent(AfterFade after, int fadeMs)
    {
        Task done = Task.CompletedTask;
        Run((now, events) =>
        {
            // Pausing while already paused is ignored.
            if (_current is null || (_paused && after == AfterFade.Pause))
                return;
            // A stop while paused skips the fade, since the deck is already silent.
            if (_paused)
            {
                StopNow(completedNormally: false, events);
                return;
            }
            // The task is completed inside Run's lock, so continuations are forced to run
            // asynchronously instead of inline under that lock.
            var waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _fadeWaiters.Add(waiter);
            done = waiter.Task;
            BeginFade(after, fadeMs, now, events);
        });
        // Run executed the closure synchronously, so done already holds the waiter task, or a
        // completed task when nothing was faded.
        return done;
    }

    /// <summary>
    /// A call during a fade restarts the ramp from the present gain and replaces the pending
    /// action.
    /// </summary>
    private void BeginFade(AfterFade after, int fadeMs, DateTime now, List<Action> events)
    {
        _afterFade = after;
        _current!.Ramp = new Ramp(false, FadeCurve.Linear, now, fadeMs, _current.Gain);
        // A fade of zero length or less finishes at once, within the same call.
        if (fadeMs <= 0)
        {
            _current.Gain = 0f;
            _current.Ramp = null;
            FinishFade(events);
        }
    }

    private void FinishFade(List<Action> events)
    {
        switch (_afterFade)
        {
            case AfterFade.Pause:
                // The paused deck stays on the bus and as _current, so PlayAsync resumes from the
                // same position.
                _current!.Source.Output.IsPaused = true;
                _paused = true;
                _isPlaying = false;
                break;
            case AfterFade.Stop:
                StopNow(completedNormally: false, events);
                break;
        }
        _afterFade = AfterFade.None;
        ReleaseFadeWaiters();
    }

    /// <summary>
    /// Used before decks are switched. Waiters complete even though the pause or stop was
    /// abandoned.
    /// </summary>
    private void CancelFade()
    {
        _afterFade = AfterFade.None;
        ReleaseFadeWaiters();
    }

    private void ReleaseFadeWaiters()
    {
        foreach (var waiter in _fadeWaiters)
            waiter.TrySetResult();
        _fadeWaiters.Clear();
    }

    // ---- Duck ----

    private void StartDuckRamp(float target, int ms, DateTime now)
    {
        // The new ramp starts from the present duck gain, whatever ramp was running before.
        _duckFrom = _duckGain;
        _duckTo = target;
        _duckStartUtc = now;
        _duckMs = ms;
        UpdateDuck(now);
    }

    private void UpdateDuck(DateTime now)
    {
        // Example: 150 ms into a 300 ms ramp gives progress 0.5. A length of 0 or less gives 1 at
        // once.
        var progress = _duckMs <= 0 ? 1.0 : (now - _duckStartUtc).TotalMilliseconds / _duckMs;
        var (_, inGain) = FadeCurveMath.Compute(FadeCurve.Linear, progress);
        // Interpolates from start to target with the linear curve's in-gain. This runs on every
        // tick, also after the ramp is over.
        _duckGain = _duckFrom + (_duckTo - _duckFrom) * inGain;
    }

    // ---- Execução ----

    /// <summary>
    /// Muda o estado sob o lock; depois aplica os ganhos dos decks de uma vez (sob o lock do
    /// barramento, para o mesmo buffer ver o par do crossfade), põe no barramento os decks que
    /// entraram, tira os que saíram e dispara os eventos.
    /// </summary>
    private void Run(Action<DateTime, List<Action>> change)
    {
        // The change fills this list; the events are raised only after both locks are released.
        var events = new List<Action>();
        List<(Deck Deck, float Volume)> gains;
        List<Deck> retired, added;
        lock (_lock)
        {
            // One timestamp per call, so every ramp created in the same change shares its start
            // time.
            change(DateTime.UtcNow, events);
            // Each audible deck's volume is its fade gain times the duck. OfType drops a null
            // _current.
            gains = _outgoing.Append(_current).OfType<Deck>().Select(d => (d, d.Gain * _duckGain)).ToList();
            retired = [.. _retired];
            _retired.Clear();
            added = [.. _added];
            _added.Clear();
        }

        lock (_bus.SyncRoot)
        {
            foreach (var (deck, volume) in gains)
                deck.Source.VolumeProvider.Volume = volume;
        }

        foreach (var deck in added)
            _bus.AddInput(deck.Source.MixerInput);
        foreach (var deck in retired)
        {
            _bus.RemoveInput(deck.Source.MixerInput);
            // A retired source is disposed only after it has left the bus.
            deck.Source.Dispose();
        }

        // Each handler runs in its own try, so a failing subscriber does not stop the remaining
        // events.
        foreach (var raise in events)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Motor de áudio: erro em um assinante de evento");
            }
        }
    }

    /// <summary>
    /// Duration is the cue-out point when one is set, otherwise the source's own duration.
    /// </summary>
    private static NowPlayingInfo Info(Deck deck) =>
        Info(deck.Item, deck.Source.Position,
            deck.Item.Track!.CueOutMs is int cueOut ? TimeSpan.FromMilliseconds(cueOut) : deck.Source.Duration);

    private NowPlayingInfo? NextInfo()
    {
        // RequestNoNext hides the next item only here. The lookup is a peek that commits nothing.
        if (_noNext || ResolveNext(commit: false, out _) is not { } next)
            return null;
        var track = next.Item.Track!;
        // Position is zero for an item not yet started. Duration is the cue-out or the stored
        // DurationMs.
        return Info(next.Item, TimeSpan.Zero, TimeSpan.FromMilliseconds(track.CueOutMs ?? track.DurationMs));
    }

    private static NowPlayingInfo Info(PlaylistItem item, TimeSpan position, TimeSpan duration)
    {
        var track = item.Track!;
        return new NowPlayingInfo
        {
            PlaylistItemId = item.Id,
            TrackId = item.TrackId ?? track.Id,
            Title = Title(track),
            Artist = track.Artist,
            CategoryName = track.CategoryName,
            CoverArtPath = track.CoverArtPath,
            Position = position,
            Duration = duration,
        };
    }

    /// <summary>
    /// A blank title falls back to the file name, so "remota.wav" gives "remota".
    /// </summary>
    private static string Title(Track track) =>
        string.IsNullOrWhiteSpace(track.Title) ? Path.GetFileNameWithoutExtension(track.FilePath) : track.Title;

    public void Dispose()
    {
        _timer.Dispose();
        lock (_lock)
        {
            // Outgoing, on-air and retired decks are all taken off the bus and disposed.
            foreach (var deck in _outgoing.Append(_current).Concat(_retired).OfType<Deck>())
            {
                _bus.RemoveInput(deck.Source.MixerInput);
                deck.Source.Dispose();
            }
            _outgoing.Clear();
            _retired.Clear();
            _current = null;
            _isPlaying = false;
            // Pending pause or stop tasks complete instead of waiting forever.
            ReleaseFadeWaiters();
        }
    }

    /// <summary>
    /// Tells FinishFade what to do when the on-air deck's fade-out ramp ends.
    /// </summary>
    private enum AfterFade
    {
        None,
        Pause,
        Stop,
    }

    /// <summary>
    /// Links an opened source to its playlist item. CancelInjected can clear Injected so the deck's
    /// end does not raise InjectionFinished.
    /// </summary>
    private sealed class Deck(DeckSampleSource source, PlaylistItem item, bool injected)
    {
        public DeckSampleSource Source { get; } = source;
        public PlaylistItem Item { get; } = item;
        public bool Injected { get; set; } = injected;
        /// <summary>Duração tocável (do cue-in ao fim), medida ao abrir.</summary>
        public int LengthMs { get; } = (int)source.RemainingMs;
        /// <summary>Ganho de fade do deck, sem o duck.</summary>
        public float Gain { get; set; }
        public Ramp? Ramp { get; set; }
    }

    /// <summary>Rampa de entrada (de <c>From</c> até 1) ou de saída (de <c>From</c> até 0) com a curva
    /// de <see cref="FadeCurveMath"/>.</summary>
    private sealed record Ramp(bool FadeIn, FadeCurve Curve, DateTime StartUtc, int Ms, float From)
    {
        /// <summary>
        /// Progress is elapsed time over length, so 1500 ms into a 3000 ms ramp is 0.5. An Ms of 0
        /// or less is done at once.
        /// </summary>
        private double Progress(DateTime now) => Ms <= 0 ? 1.0 : (now - StartUtc).TotalMilliseconds / Ms;

        public bool IsDone(DateTime now) => Progress(now) >= 1.0;

        public float GainAt(DateTime now)
        {
            var (outGain, inGain) = FadeCurveMath.Compute(Curve, Progress(now));
            // A fade-in rises from From to 1 and a fade-out scales From down, so a ramp started at
            // a partial gain continues from it without a jump.
            return FadeIn ? From + (1f - From) * inGain : From * outGain;
        }
    }
}
