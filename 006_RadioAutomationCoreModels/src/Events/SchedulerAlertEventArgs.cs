/*
 * Event payload naming a definition, its occurrence time and the time remaining until due.
 */
namespace RadioAutomation.Core.Events;

public class SchedulerAlertEventArgs : EventArgs
{
    public string DefinitionName { get; init; } = string.Empty;
    public DateTime OccurrenceAt { get; init; }
    public TimeSpan TimeUntilDue { get; init; }
}
