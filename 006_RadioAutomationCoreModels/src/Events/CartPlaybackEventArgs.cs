/*
 * Event payload pairing a cart id with its CartPlaybackState.
 */
namespace RadioAutomation.Core.Events;

public class CartPlaybackEventArgs : EventArgs
{
    public int CartId { get; init; }
    public CartPlaybackState State { get; init; }
}
