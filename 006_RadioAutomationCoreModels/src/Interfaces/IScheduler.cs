/*
 * Scheduler contract: the current OperationMode and changing it, definition CRUD, upcoming
 * occurrences and regeneration. It also starts and stops an immediate relay, and raises events for
 * playlist changes, hard-time alerts and event windows.
 */
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IScheduler
{
    OperationMode Mode { get; }
    Task SetModeAsync(OperationMode mode);
    Task<int> CreateDefinitionAsync(SchedulerDefinition definition);
    Task UpdateDefinitionAsync(SchedulerDefinition definition);
    Task DeleteDefinitionAsync(int id);
    Task<IReadOnlyList<SchedulerDefinition>> GetDefinitionsAsync();
    /// <summary>
    /// hoursAhead defaults to 168, which is 7 days.
    /// </summary>
    Task<IReadOnlyList<SchedulerOccurrence>> GetUpcomingOccurrencesAsync(int hoursAhead = 168);
    Task RegenerateOccurrencesAsync();
    Task<bool> StartRelayNowAsync(string name, string url, TimeSpan duration);
    void StopRelay();

    event EventHandler? PlaylistChanged;
    event EventHandler<SchedulerAlertEventArgs>? UpcomingHardTimeAlert;
    event EventHandler<EventWindowEventArgs>? EventWindowStarted;
}
