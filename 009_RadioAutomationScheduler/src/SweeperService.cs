using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using Serilog;

namespace RadioAutomation.Scheduler;

/// <summary>Os carimbos e vinhetas do estúdio: observa o que começa a tocar e, conforme as regras,
/// entra POR CIMA da música — sem reiniciá-la e sem entrar no histórico com o nome do carimbo.</summary>
public sealed class SweeperService : IDisposable
{
    public const string EnabledKey = "sweepers.enabled";
    public const string ListKey = "sweepers.list";
    // Abaixar em vez de parar: a cama fica audível embaixo da vinheta.
    public const string DuckKey = "sweepers.duck_percent";

    private readonly IAudioEngine _engine;
    private readonly ICartPlaybackController _carts;
    private readonly ITrackRepository _tracks;
    private readonly ISettingsStore _settings;
    private readonly IAnnouncementSource _announcements;

    public event EventHandler<string>? Message;

    public SweeperService(IAudioEngine engine, ICartPlaybackController carts, ITrackRepository tracks,
        ISettingsStore settings, IAnnouncementSource announcements, SchedulerEngine? scheduler = null)
    {
        _engine = engine;
        _carts = carts;
        _tracks = tracks;
        _settings = settings;
        _announcements = announcements;
        _engine.TrackStarted += OnTrackStarted;
        if (scheduler != null)
            scheduler.AnnouncementOverlayHandler = PlayAnnouncementOverMusicAsync;
    }

    /// <summary>
    /// Sweepers are on unless the setting is exactly "0", including when it has never been saved.
    /// </summary>
    public async Task<bool> IsEnabledAsync() => await _settings.GetAsync(EnabledKey) != "0";

    public Task SetEnabledAsync(bool enabled) => _settings.SetAsync(EnabledKey, enabled ? "1" : "0");

    public async Task<List<Sweeper>> LoadAsync() => SweeperList.Parse(await _settings.GetAsync(ListKey));

    public Task SaveAsync(IEnumerable<Sweeper> list) => _settings.SetAsync(ListKey, SweeperList.Serialize(list));

    public async Task<int> GetDuckPercentAsync()
    {
        var raw = await _settings.GetAsync(DuckKey);
        // Out-of-range or unreadable values fall back to 40; 0 disables ducking and 90 is the
        // ceiling, matching the setter.
        return int.TryParse(raw, out var v) && v is >= 0 and <= 90 ? v : 40;
    }

    public Task SetDuckPercentAsync(int percent) =>
        _settings.SetAsync(DuckKey, Math.Clamp(percent, 0, 90).ToString());

    private void OnTrackStarted(object? sender, TrackStartedEventArgs e)
    {
        // Only items tied to both a playlist entry and a library track can take a sweeper.
        if (e.Item.PlaylistItemId is not int itemId || e.Item.TrackId is not int trackId) return;
        // Subtracting the current position gives the real start time, so a late event does not
        // push the sweeper back.
        var startedAt = DateTime.UtcNow - e.Item.Position;
        // Runs off the engine's event thread; failures are logged and reported, never thrown back
        // into the engine.
        _ = Task.Run(async () =>
        {
            try { await HandleAsync(itemId, trackId, startedAt); }
            catch (Exception ex)
            {
                Log.Warning(ex, "Carimbo: falha ao tocar");
                Message?.Invoke(this, $"Carimbo não tocou: {ex.Message}");
            }
        });
    }

    public async Task HandleAsync(int playlistItemId, int trackId, DateTime trackStartedUtc)
    {
        if (!await IsEnabledAsync()) return;
        var track = await _tracks.GetByIdAsync(trackId);
        if (track == null) return;
        var list = await LoadAsync();
        // Only the first matching sweeper plays, so list order sets priority.
        var sweeper = list.FirstOrDefault(s => s.AppliesTo(track.FilePath));
        if (sweeper == null) return;

        // Minutagem precisa contra o relógio do áudio, não contra o instante em que o evento chegou.
        var wait = trackStartedUtc.AddSeconds(sweeper.OffsetSeconds) - DateTime.UtcNow;
        // An offset that has already passed plays at once rather than being skipped.
        if (wait > TimeSpan.Zero) await Task.Delay(wait);
        // A música pode ter sido pulada enquanto a gente esperava —
        // um carimbo pela metade não fica bonito.
        if (!StillOnAir(playlistItemId)) return;

        var parts = await ResolveAsync(sweeper);
        if (parts.Count == 0)
        {
            Message?.Invoke(this, $"Carimbo sem efeito em \"{track.Title}\": {sweeper.KindLabel} não encontrado.");
            return;
        }
        await PlayOverAsync(parts);
    }

    private bool StillOnAir(int playlistItemId) =>
        _engine.IsPlaying && _engine.OnAir?.PlaylistItemId == playlistItemId;

    private async Task<List<Track>> ResolveAsync(Sweeper sweeper)
    {
        switch (sweeper.Kind)
        {
            case SweeperKind.Time:
                return (await _announcements.TimeAsync(DateTime.Now)).ToList();
            case SweeperKind.Weather:
                var temp = await _announcements.TemperatureAsync();
                return temp != null ? [temp] : [];
            case SweeperKind.WeatherHumidity:
                var hum = await _announcements.HumidityAsync();
                return hum != null ? [hum] : [];
            default:
                return !string.IsNullOrWhiteSpace(sweeper.SweeperFile) && File.Exists(sweeper.SweeperFile)
                    ? [new Track { FilePath = sweeper.SweeperFile, Title = Path.GetFileNameWithoutExtension(sweeper.SweeperFile) }]
                    : [];
        }
    }

    /// <summary>Toca anúncios por cima da música, abaixando-a enquanto falam; ao terminar, o volume
    /// volta ao normal. Entregue ao agendador como tratador dos anúncios.</summary>
    public async Task<bool> PlayAnnouncementOverMusicAsync(IReadOnlyList<Track> parts)
    {
        if (parts.Count == 0) return false;
        // The duck is released only by whoever requested it, so an overlay played inside an
        // existing duck leaves that duck in place.
        bool ownsDuck = false;
        if (_engine.IsPlaying && !_engine.IsDucked)
        {
            // Music is silenced fully for speech, and the wait below lets the 1500 ms fade finish
            // before the voice starts.
            _engine.RequestDuck(0f, 1500, 3500);
            ownsDuck = true;
            await Task.Delay(1600);
        }
        try
        {
            foreach (var part in parts)
                await PlayOneAsync(part);
            return true;
        }
        finally
        {
            if (ownsDuck) _engine.ReleaseDuck();
        }
    }

    private async Task PlayOverAsync(IReadOnlyList<Track> parts)
    {
        var duck = await GetDuckPercentAsync();
        // Só abaixa se algo estiver tocando — em horário de silêncio não existe cama para carimbar por cima.
        bool ownsDuck = false;
        // A duck percent of 0 means the sweeper plays at full level over unlowered music.
        if (duck > 0 && _engine.IsPlaying && !_engine.IsDucked)
        {
            _engine.RequestDuck(duck / 100f);
            ownsDuck = true;
        }
        try
        {
            foreach (var part in parts)
                await PlayOneAsync(part);
        }
        finally
        {
            if (ownsDuck) _engine.ReleaseDuck();
        }
    }

    private static int _nextCartId = -1000;

    /// <summary>Toca uma faixa avulsa por cima do que está no ar e espera terminar. Ids negativos,
    /// para nunca colidir com um carimbo do pulsador de verdade.</summary>
    private async Task PlayOneAsync(Track track)
    {
        // Each call takes a new negative id counting down from -1001, so concurrent overlays can
        // tell their own state events apart.
        int id = Interlocked.Decrement(ref _nextCartId);
        var finished = new TaskCompletionSource();
        void OnState(object? s, CartPlaybackEventArgs e)
        {
            // Any state other than Playing counts as finished, stopped or failed alike.
            if (e.CartId == id && e.State != CartPlaybackState.Playing)
                finished.TrySetResult();
        }
        // The handler is subscribed before the trigger so a very short track cannot end before
        // anyone is listening.
        _carts.CartStateChanged += OnState;
        try
        {
            await _carts.TriggerAsync(new Cart { Id = id, Name = track.Title, Track = track });
            // The five-minute cap keeps a missing end event from holding the duck forever.
            await Task.WhenAny(finished.Task, Task.Delay(TimeSpan.FromMinutes(5)));
        }
        finally
        {
            _carts.CartStateChanged -= OnState;
        }
    }

    public void Dispose() => _engine.TrackStarted -= OnTrackStarted;
}
