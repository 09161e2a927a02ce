/*
 * Holds the auto-fill switch and the default clock id, previews planned items from a start time
 * over a span, and runs a fill returning an int.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IProgrammingService
{
    Task<bool> GetAutoFillEnabledAsync();
    Task SetAutoFillEnabledAsync(bool enabled);
    Task<int?> GetDefaultClockIdAsync();
    Task SetDefaultClockIdAsync(int clockId);
    Task<IReadOnlyList<PlannedItem>> PreviewAsync(DateTime from, TimeSpan span);
    Task<int> FillPlaylistAsync(TimeSpan minimumAhead);
}
