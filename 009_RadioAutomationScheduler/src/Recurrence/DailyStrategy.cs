/*
 * Yields one occurrence per calendar day from from.Date through to.Date, at the definition's
 * StartTime, keeping only times inside [from, to].
 */
namespace RadioAutomation.Scheduler.Recurrence;

using RadioAutomation.Core.Models;

/// <summary>Todos os dias, no horário configurado.</summary>
internal class DailyStrategy : IRecurrenceStrategy
{
    public IEnumerable<DateTime> GetOccurrences(SchedulerDefinition definition, DateTime from, DateTime to)
    {
        var date = from.Date;
        while (date <= to.Date)
        {
            var occurrence = date + definition.StartTime;
            // The edge days need this check: with from at 10:00 and StartTime 08:00, the first day
            // is skipped.
            if (occurrence >= from && occurrence <= to)
                yield return occurrence;

            date = date.AddDays(1);
        }
    }
}
