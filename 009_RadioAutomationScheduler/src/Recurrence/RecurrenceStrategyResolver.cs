/*
 * Maps a recurrence type to one shared strategy instance, so every call returns the same object.
 * The strategies shown keep no instance fields, so they can be reused across calls.
 */
namespace RadioAutomation.Scheduler.Recurrence;

using RadioAutomation.Core.Enums;

internal static class RecurrenceStrategyResolver
{
    private static readonly OnceStrategy Once = new();
    private static readonly DailyStrategy Daily = new();
    private static readonly WeekdaysStrategy Weekdays = new();
    private static readonly MonthlyStrategy Monthly = new();
    private static readonly SpecificDateStrategy SpecificDate = new();

    public static IRecurrenceStrategy Resolve(SchedulerRecurrenceType type)
    {
        // Weekly, Biweekly and BusinessHours resolve to the same weekday-list strategy, so their
        // occurrences come only from its "days" list. Any other enum value throws
        // ArgumentOutOfRangeException.
        return type switch
        {
            SchedulerRecurrenceType.Once => Once,
            SchedulerRecurrenceType.Daily => Daily,
            SchedulerRecurrenceType.Weekdays => Weekdays,
            SchedulerRecurrenceType.Weekly => Weekdays,
            SchedulerRecurrenceType.Biweekly => Weekdays,
            SchedulerRecurrenceType.BusinessHours => Weekdays,
            SchedulerRecurrenceType.Monthly => Monthly,
            SchedulerRecurrenceType.SpecificDate => SpecificDate,
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };
    }
}
