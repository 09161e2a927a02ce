/*
 * Event payload with a window name, its playlist items, and a flag for locking player controls.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Events;

public class EventWindowEventArgs : EventArgs
{
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<PlaylistItem> Items { get; init; } = [];
    public bool LockPlayerControls { get; init; }
}
