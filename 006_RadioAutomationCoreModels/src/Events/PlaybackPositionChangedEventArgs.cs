/*
 * Event payload with the on-air item, an empty NowPlayingInfo by default, and an optional next
 * item.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Events;

public class PlaybackPositionChangedEventArgs : EventArgs
{
    public NowPlayingInfo OnAir { get; init; } = new();
    public NowPlayingInfo? Next { get; init; }
}
