/*
 * Event payload with an optional playlist item id and whether playback completed normally.
 */
namespace RadioAutomation.Core.Events;

public class TrackEndedEventArgs : EventArgs
{
    public int? PlaylistItemId { get; init; }
    public bool CompletedNormally { get; init; }
}
