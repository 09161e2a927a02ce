namespace RadioAutomation.Scheduler.Recurrence;

using RadioAutomation.Core.Models;

/// <summary>Uma única vez: no primeiro dia com hora de início >= from.</summary>
internal class OnceStrategy : IRecurrenceStrategy
{
    public IEnumerable<DateTime> GetOccurrences(SchedulerDefinition definition, DateTime from, DateTime to)
    {
        // If today's time has already passed, tomorrow's is used; so the result depends on "from"
        // and moves forward with each later window.
        var candidate = from.Date + definition.StartTime;
        if (candidate < from)
            candidate = candidate.AddDays(1);

        if (candidate >= from && candidate <= to)
            yield return candidate;
    }
}
