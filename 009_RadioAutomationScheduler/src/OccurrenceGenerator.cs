/*
 * Fills the repository with pending occurrences for each enabled definition over a rolling
 * three-day window from the clock's current time. Each definition's window is clipped to its
 * validity dates. Its recurrence strategy yields base times, and its extras expand each one into
 * concrete times, given the clipped range. An existence check before each insert means repeated
 * runs add only missing occurrences.
 */
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler.Recurrence;

namespace RadioAutomation.Scheduler;

public class OccurrenceGenerator
{
    private static readonly TimeSpan WindowSize = TimeSpan.FromDays(3);

    private readonly ISchedulerRepository _repository;
    /// <summary>
    /// Injectable time source, so tests can fix "now"; defaults to local DateTime.Now.
    /// </summary>
    private readonly Func<DateTime> _clock;

    public OccurrenceGenerator(ISchedulerRepository repository, Func<DateTime>? clock = null)
    {
        _repository = repository;
        _clock = clock ?? (() => DateTime.Now);
    }

    public async Task RegenerateAsync()
    {
        var now = _clock();
        var windowEnd = now.Add(WindowSize);

        var definitions = await _repository.GetDefinitionsAsync();
        foreach (var definition in definitions.Where(d => d.Enabled))
        {
            if (definition.ValidUntil.HasValue && definition.ValidUntil.Value < now) continue;

            var from = definition.ValidFrom.HasValue && definition.ValidFrom.Value > now ? definition.ValidFrom.Value : now;
            // Clips the window to the definition's validity: with now Monday 10:00 and ValidFrom
            // Friday, from is Friday, later than the Thursday 10:00 window end, so the definition
            // is skipped.
            var to = definition.ValidUntil.HasValue && definition.ValidUntil.Value < windowEnd ? definition.ValidUntil.Value : windowEnd;
            if (from > to) continue;

            if (definition.RecurrenceType == SchedulerRecurrenceType.Once
                && await _repository.AnyOccurrenceExistsForDefinitionAsync(definition.Id))
            {
                continue;
            }

            // Recorrências "extras" (intervalo, horas extras) geram as ocorrências
            // dentro da janela a partir da base do dia — cada dia ganha o seu conjunto completo.
            var strategy = RecurrenceStrategyResolver.Resolve(definition.RecurrenceType);
            var extras = RecurrenceExtras.Parse(definition.RecurrenceConfig);
            // Starting at midnight lets a base time earlier today, such as 06:00 when now is
            // 10:00, still yield its later extra times today.
            var spanFrom = extras.IntervalMinutes is not null || extras.ExtraHours.Count > 0 ? from.Date : from;

            foreach (var baseAt in strategy.GetOccurrences(definition, spanFrom, to))
            {
                foreach (var occurrenceAt in extras.Expand(baseAt, from, to))
                {
                    // Skips times already stored, so regenerating never duplicates an occurrence.
                    if (await _repository.OccurrenceExistsAsync(definition.Id, occurrenceAt)) continue;

                    await _repository.AddOccurrenceAsync(new SchedulerOccurrence
                    {
                        DefinitionId = definition.Id,
                        OccurrenceAt = occurrenceAt,
                        Status = SchedulerOccurrenceStatus.Pending
                    });
                }
            }
        }
    }
}
