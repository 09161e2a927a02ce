using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.Audio;

/// <summary>
/// Vigia as saídas de áudio locais procurando pane. Ele cobre dois casos.
///
/// O primeiro é o barramento master em silêncio, com o player tocando, por mais de
/// <see cref="SilenceThresholdDuration"/>.
///
/// O segundo é o player travado: ele toca, mas a posição de reprodução fica parada por mais de
/// <see cref="StuckDetectionWindow"/>. Nesse caso o serviço avança para o próximo item da fila.
///
/// Cada ocorrência é registrada no repositório de eventos.
///
/// <see cref="OnLevelMeasured"/> roda na thread de áudio e só guarda o valor sob lock. Toda
/// detecção e ação roda no <c>_tickTimer</c>, com 1s de resolução.
/// </summary>
public sealed class AudioWatchdogService : IDisposable
{
    /// <summary>
    /// Intervalo, com o player tocando, sem nenhuma mudança de posição de reprodução para marcar o
    /// player como travado.
    /// </summary>
    private static readonly TimeSpan StuckDetectionWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Tempo de silêncio contínuo no barramento master, com o player tocando, até registrar o alerta.
    /// </summary>
    private static readonly TimeSpan SilenceThresholdDuration = TimeSpan.FromSeconds(20);

    /// <summary>
    /// RMS menor que isso no barramento master (com player tocando) conta como silêncio
    /// (−40 dBFS).
    /// </summary>
    private const float SilenceRmsThreshold = 0.01f;

    private const int TickIntervalMs = 1000;

    private readonly MasterBus _masterBus;
    private readonly PlaybackEngine _playbackEngine;
    private readonly IWatchdogEventRepository _watchdogRepository;
    private readonly Timer _tickTimer;
    private readonly object _lock = new();

    private float _lastRms;

    private DateTime _silenceStartUtc = DateTime.MinValue;
    private bool _silenceAlertRaised;

    private TimeSpan? _lastKnownPosition;
    private DateTime _lastPositionChangeUtc = DateTime.UtcNow;
    private bool _stuckAlertRaised;

    public AudioWatchdogService(MasterBus masterBus, PlaybackEngine playbackEngine, IWatchdogEventRepository watchdogRepository)
    {
        _masterBus = masterBus;
        _playbackEngine = playbackEngine;
        _watchdogRepository = watchdogRepository;

        _masterBus.LevelMeasured += OnLevelMeasured;
        _playbackEngine.PositionChanged += OnPositionChanged;

        _tickTimer = new Timer(OnTick, null, TickIntervalMs, TickIntervalMs);
    }

    private void OnLevelMeasured(float rms)
    {
        lock (_lock)
        {
            _lastRms = rms;
        }
    }

    private void OnPositionChanged(object sender, RadioAutomation.Core.Events.PlaybackPositionChangedEventArgs e)
    {
        lock (_lock)
        {
            // The nullable comparison also counts the first report after start as a change, since
            // null never equals a position.
            if (_lastKnownPosition != e.OnAir.Position)
            {
                _lastKnownPosition = e.OnAir.Position;
                _lastPositionChangeUtc = DateTime.UtcNow;
                // A position change re-arms the stuck alert, so a player that freezes again is
                // caught once more.
                _stuckAlertRaised = false;
            }
        }
    }

    private void OnTick(object state)
    {
        CheckSilence();
        CheckStuckPlayer();
    }

    private void CheckSilence()
    {
        bool trigger;
        lock (_lock)
        {
            // Silence only counts while the player is playing; a stopped player resets the timer
            // below.
            bool isSilent = _playbackEngine.IsPlaying && _lastRms < SilenceRmsThreshold;

            if (!isSilent)
            {
                // Any non-silent tick restarts the count, so the alert needs an unbroken run of
                // silent ticks.
                _silenceStartUtc = DateTime.MinValue;
                _silenceAlertRaised = false;
                return;
            }

            // MinValue marks "not counting"; the first silent tick starts the run.
            if (_silenceStartUtc == DateTime.MinValue)
            {
                _silenceStartUtc = DateTime.UtcNow;
            }

            // With 1s ticks and a 20s threshold, the alert fires on about the 21st silent tick and
            // only once per run.
            trigger = !_silenceAlertRaised && (DateTime.UtcNow - _silenceStartUtc) >= SilenceThresholdDuration;
            if (trigger)
            {
                _silenceAlertRaised = true;
            }
        }

        // Logging happens outside the lock so the repository call never holds up the audio
        // thread's level update.
        if (trigger)
        {
            // Not awaited; failures are swallowed inside LogEventAsync.
            LogEventAsync("silencio_excessivo", $"Nenhum áudio detectável no barramento master por mais de {SilenceThresholdDuration.TotalSeconds:0}s.", "Alerta registrado — playlist de emergência chega na Fase 4 completa.");
        }
    }

    private void CheckStuckPlayer()
    {
        bool trigger;
        lock (_lock)
        {
            // While the player is not playing, the window keeps restarting, so a fresh start or
            // resume gets the full window before it counts as stuck.
            if (!_playbackEngine.IsPlaying)
            {
                _lastPositionChangeUtc = DateTime.UtcNow;
            }

            // The flag keeps one stuck episode from skipping more than one item before the
            // position moves again.
            trigger = _playbackEngine.IsPlaying && (DateTime.UtcNow - _lastPositionChangeUtc) >= StuckDetectionWindow && !_stuckAlertRaised;
            if (trigger)
            {
                _stuckAlertRaised = true;
            }
        }

        if (trigger)
        {
            LogEventAsync("player_travado", $"Posição de reprodução não avança há mais de {StuckDetectionWindow.TotalSeconds:0}s.", "Avançando automaticamente para o próximo item da fila.");
            // The call is not awaited; the skip runs while this tick returns.
            _playbackEngine.NextAsync();
        }
    }

    private async Task LogEventAsync(string kind, string detail, string actionTaken)
    {
        try
        {
            await _watchdogRepository.AddAsync(new RadioAutomation.Core.Models.WatchdogEvent
            {
                OccurredAt = DateTime.Now,
                Kind = kind,
                Detail = detail,
                ActionTaken = actionTaken
            });
        }
        catch (Exception)
        {
            // Log de auditoria é melhor-esforço — nunca pode derrubar a vigia de áudio.
        }
    }

    public void Dispose()
    {
        _tickTimer.Dispose();
        _masterBus.LevelMeasured -= OnLevelMeasured;
        _playbackEngine.PositionChanged -= OnPositionChanged;
    }
}
