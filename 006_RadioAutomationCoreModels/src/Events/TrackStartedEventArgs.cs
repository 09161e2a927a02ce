/*
 * Event payload wrapping the started item's NowPlayingInfo, empty by default.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Events;

public class TrackStartedEventArgs : EventArgs
{
    public NowPlayingInfo Item { get; init; } = new();
}
