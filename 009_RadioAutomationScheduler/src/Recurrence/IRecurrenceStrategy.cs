/*
 * Declares a contract that yields a scheduler definition's occurrence times between two dates.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Scheduler.Recurrence;

internal interface IRecurrenceStrategy
{
    IEnumerable<DateTime> GetOccurrences(SchedulerDefinition definition, DateTime from, DateTime to);
}
