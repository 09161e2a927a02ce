/*
 * Yields at most one occurrence. It reads the Date property of RecurrenceConfig, matched
 * case-insensitively, combines it with StartTime and yields the result only if it falls inside
 * [from, to].
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Scheduler.Recurrence;

/// <summary>Uma única vez, em uma data específica configurada no JSON.</summary>
internal class SpecificDateStrategy : IRecurrenceStrategy
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public IEnumerable<DateTime> GetOccurrences(SchedulerDefinition definition, DateTime from, DateTime to)
    {
        var date = ParseDate(definition.RecurrenceConfig);
        if (date == null)
            yield break;

        // Only the date part of the parsed value is kept, so a time in the JSON is replaced. A
        // stored 15:00 with StartTime 09:00 yields 09:00 on that day.
        var occurrence = date.Value.Date + definition.StartTime;
        if (occurrence >= from && occurrence <= to)
            yield return occurrence;
    }

    private static DateTime? ParseDate(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            var config = JsonSerializer.Deserialize<Config>(json, JsonOptions);
            // DateTime.TryParse uses the current culture. A missing or unparseable string gives
            // null, and then no occurrence.
            return config?.Date != null && DateTime.TryParse(config.Date, out var d) ? d : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class Config
    {
        public string? Date { get; set; }
    }
}
