/*
 * Builds the outbound events that the server sends to tablet clients. Every event carries a type,
 * a version and a timestamp taken when the event is created. Static factories set the type and an
 * untyped Payload, which is mostly an anonymous object or a record and is serialized by its
 * runtime type. Reply events (Ack, Pong, Error) echo the command's RequestId, while the other
 * factories leave it null.
 */
using System;
using System.Text.Json.Serialization;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Models;

namespace RadioAutomation.PadPro.Protocol;

/// <summary>Outbound event pushed from server to iPad client.</summary>
public sealed class PadEvent
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PadEventType Type { get; set; }

    public int Version { get; set; } = 1;
    public string? RequestId { get; set; }
    public long TimestampMs { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public object? Payload { get; set; }

    // Factory helpers
    public static PadEvent Ack(string requestId, bool accepted, string? reason = null) =>
        new() { Type = PadEventType.ACK, RequestId = requestId, Payload = new { accepted, reason } };

    public static PadEvent Pong(string requestId) =>
        new() { Type = PadEventType.PONG, RequestId = requestId };

    public static PadEvent Error(string requestId, string message) =>
        new() { Type = PadEventType.ERROR, RequestId = requestId, Payload = new { message } };

    /// <summary>
    /// Generic factory for events that have no dedicated helper. RequestId stays null, so PadJson
    /// leaves it out of the written JSON.
    /// </summary>
    public static PadEvent Ok(PadEventType type, object? payload = null) =>
        new() { Type = type, Payload = payload };

    public static PadEvent Snapshot(SnapshotPayload snapshot) =>
        new() { Type = PadEventType.SNAPSHOT, Payload = snapshot };

    public static PadEvent ConfigPublished(string profileId, int revision) =>
        new() { Type = PadEventType.CONFIG_PUBLISHED, Payload = new { profileId, revision } };

    /// <summary>
    /// The long cast truncates the duration to whole milliseconds.
    /// </summary>
    public static PadEvent PlaybackStarted(TrackStartedEventArgs e) =>
        new() { Type = PadEventType.PLAYBACK_STARTED, Payload = new {
            trackId = e.Item.TrackId, playlistItemId = e.Item.PlaylistItemId,
            title = e.Item.Title, artist = e.Item.Artist,
            durationMs = (long)e.Item.Duration.TotalMilliseconds,
        }};

    public static PadEvent PlaybackEnded(TrackEndedEventArgs e) =>
        new() { Type = PadEventType.PLAYBACK_ENDED, Payload = new {
            playlistItemId = e.PlaylistItemId, completedNormally = e.CompletedNormally,
        }};

    /// <summary>
    /// progressPercent is position divided by duration, times 100. For example, 30 000 ms of 120
    /// 000 ms gives 25.0. A zero duration yields 0 instead of the NaN that 0/0 would produce, and
    /// the result is not clamped to 100.
    /// </summary>
    public static PadEvent PlaybackPosition(PlaybackPositionChangedEventArgs e) =>
        new() { Type = PadEventType.PLAYBACK_POSITION, Payload = new {
            positionMs = (long)e.OnAir.Position.TotalMilliseconds,
            durationMs = (long)e.OnAir.Duration.TotalMilliseconds,
            remainingMs = (long)e.OnAir.Remaining.TotalMilliseconds,
            progressPercent = e.OnAir.Duration.TotalMilliseconds > 0
                ? (float)(e.OnAir.Position.TotalMilliseconds / e.OnAir.Duration.TotalMilliseconds * 100.0)
                : 0f,
        }};

    /// <summary>
    /// Sends only the master left/right peak and RMS levels; this factory always leaves the
    /// per-channel array empty.
    /// </summary>
    public static PadEvent Meters(float peakL, float peakR, float rmsL, float rmsR) =>
        new() { Type = PadEventType.METERS, Payload = new MeterPayload(peakL, peakR, rmsL, rmsR, Array.Empty<ChannelMeterDto>()) };
}

/// <summary>
/// Serialized with PadJson, the fields come out as peakL, peakR, rmsL, rmsR and channels.
/// </summary>
public sealed record MeterPayload(
    float PeakL, float PeakR, float RmsL, float RmsR,
    ChannelMeterDto[] Channels);

public sealed record ChannelMeterDto(
    string ChannelId, float L, float R, float PeakL, float PeakR);
