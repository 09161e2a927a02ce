/*
 * Eight recurrence types; OneShot and None both alias Once, the default zero value.
 */
namespace RadioAutomation.Core.Enums;

public enum SchedulerRecurrenceType
{
    Once,
    Daily,
    Weekdays,
    Weekly,
    Monthly,
    SpecificDate,
    Biweekly,
    BusinessHours,
    OneShot = Once,
    None = Once,
    Date = SpecificDate,
    WeeklyDays = Weekdays,
}
