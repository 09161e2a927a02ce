using System.Collections.Concurrent;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Reporting;

/// <summary>
/// Registra no BD cada faixa que terminar de tocar pela playlist -- o comprovante de veiculacao.
/// </summary>
/// <remarks>
/// Classifica <c>status</c> por <c>CompletedNormally</c>: true = "tocado" integralmente; false = "pulado".
/// </remarks>
public sealed class PlaybackLoggingService : IDisposable
{
    private readonly IAudioEngine _audioEngine;
    private readonly IPlaylistRepository _playlistRepository;
    private readonly IPlayLogRepository _playLogRepository;
    private readonly ConcurrentDictionary<int, NowPlayingInfo> _playing = new();

    public PlaybackLoggingService(IAudioEngine audioEngine, IPlaylistRepository playlistRepository, IPlayLogRepository playLogRepository)
    {
        _audioEngine = audioEngine;
        _playlistRepository = playlistRepository;
        _playLogRepository = playLogRepository;
        // Subscribes in the constructor and unsubscribes only in Dispose, so the engine holds this
        // instance for as long as it is not disposed.
        _audioEngine.TrackEnded += OnTrackEnded;
        _audioEngine.TrackStarted += OnTrackStarted;
    }

    private void OnTrackStarted(object? sender, TrackStartedEventArgs e)
    {
        // Items without a playlist item id are never tracked, and OnTrackEnded ignores them as
        // well.
        if (e.Item.PlaylistItemId is { } itemId)
            _playing[itemId] = e.Item;
    }

    private void OnTrackEnded(object? sender, TrackEndedEventArgs e)
    {
        if (e.PlaylistItemId is not { } itemId)
            return;

        // Removing on end keeps the dictionary from growing; a missing start leaves played null,
        // and LogAsync then falls back to the playlist item's track.
        _playing.TryRemove(itemId, out var played);
        // Fire-and-forget keeps the audio engine's event thread from waiting on the database;
        // exceptions from LogAsync are not observed here.
        _ = LogAsync(itemId, e.CompletedNormally, played);
    }

    private async Task LogAsync(int itemId, bool completedNormally, NowPlayingInfo? played)
    {
        var item = await _playlistRepository.GetItemAsync(itemId);
        // Nothing is logged when the item is gone or when neither the started info nor the item's
        // track can supply a title.
        if (item is null || (item.Track is null && played is null))
            return;

        // The values from the start event take precedence over the playlist item, so the log
        // records what actually played.
        var title = played?.Title ?? item.Track!.Title;
        var artist = played is not null ? played.Artist : item.Track!.Artist;
        var durationMs = played is not null ? (int)played.Duration.TotalMilliseconds : item.Track!.DurationMs;

        await _playLogRepository.AddAsync(new PlayLogEntry
        {
            PlayedAt = DateTime.Now,
            ItemType = item.CampaignId is not null ? "comercial" : "track",
            TrackId = played?.TrackId ?? item.TrackId,
            CampaignId = item.CampaignId,
            ClientId = item.ClientId,
            TitleSnapshot = title,
            ArtistSnapshot = artist,
            DurationMs = durationMs,
            Source = item.SchedulerOccurrenceId is not null ? "scheduler" : "manual",
            Status = completedNormally ? "tocado" : "pulado",
        });
    }

    public void Dispose()
    {
        _audioEngine.TrackEnded -= OnTrackEnded;
        _audioEngine.TrackStarted -= OnTrackStarted;
    }
}
