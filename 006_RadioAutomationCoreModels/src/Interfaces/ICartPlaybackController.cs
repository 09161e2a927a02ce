/*
 * Triggers a cart, stops one by id or all at once, reports per-cart playing state and raises
 * CartStateChanged.
 */
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ICartPlaybackController
{
    Task TriggerAsync(Cart cart);
    Task StopAsync(int cartId);
    Task StopAllAsync();
    bool IsPlaying(int cartId);
    event EventHandler<CartPlaybackEventArgs>? CartStateChanged;
}
