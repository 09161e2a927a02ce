/*
 * Walks each day from from.Date through to.Date and yields StartTime on days whose weekday number
 * is in the "days" list of RecurrenceConfig, keeping only times inside [from, to]. An empty,
 * missing or malformed list produces nothing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Scheduler.Recurrence;

/// <summary>Dias da semana escolhidos no JSON (0=domingo … 6=sábado).</summary>
internal class WeekdaysStrategy : IRecurrenceStrategy
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public IEnumerable<DateTime> GetOccurrences(SchedulerDefinition definition, DateTime from, DateTime to)
    {
        var weekdays = ParseWeekdays(definition.RecurrenceConfig);
        // Returning early avoids walking every day of the window when no weekday can match.
        if (weekdays.Count == 0)
            yield break;

        var date = from.Date;
        while (date <= to.Date)
        {
            // DayOfWeek casts to 0 for Sunday through 6 for Saturday, so list numbers outside 0–6
            // never match.
            if (weekdays.Contains((int)date.DayOfWeek))
            {
                var occurrence = date + definition.StartTime;
                if (occurrence >= from && occurrence <= to)
                    yield return occurrence;
            }

            date = date.AddDays(1);
        }
    }

    private static HashSet<int> ParseWeekdays(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new HashSet<int>();

        try
        {
            // A null list or JSON null gives an empty set rather than null. Duplicate numbers
            // collapse in the HashSet.
            var config = JsonSerializer.Deserialize<Config>(json, JsonOptions);
            // The list is read from the "days" key that every writer of the config uses.
            return config?.Weekdays == null ? new HashSet<int>() : new HashSet<int>(config.Weekdays);
        }
        catch (JsonException)
        {
            return new HashSet<int>();
        }
    }

    private sealed class Config
    {
        [JsonPropertyName("days")]
        public int[]? Weekdays { get; set; }
    }
}
