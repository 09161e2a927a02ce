/*
 * Four cart playback states; Started is an alias of Playing.
 */
namespace RadioAutomation.Core.Events;

public enum CartPlaybackState
{
    Playing,
    Stopped,
    Ended,
    Error,
    Started = Playing,
}
