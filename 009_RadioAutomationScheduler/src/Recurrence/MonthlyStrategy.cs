/*
 * Yields one occurrence per month touched by [from, to], on the configured day capped at the
 * month's length, at StartTime. The day comes from the "day" key of RecurrenceConfig. Empty, JSON
 * null or malformed config falls back to day 1.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Scheduler.Recurrence;

/// <summary>Todo mês no dia configurado, no horário. Se o mês não tem esse dia, usa o último dia.</summary>
internal class MonthlyStrategy : IRecurrenceStrategy
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public IEnumerable<DateTime> GetOccurrences(SchedulerDefinition definition, DateTime from, DateTime to)
    {
        var dayOfMonth = ParseDayOfMonth(definition.RecurrenceConfig);

        // Both cursors sit on day 1, so AddMonths never clips a day and the loop visits every
        // month from the first to the last of the window.
        var monthCursor = new DateTime(from.Year, from.Month, 1);
        var lastMonth = new DateTime(to.Year, to.Month, 1);

        while (monthCursor <= lastMonth)
        {
            // For example, day 31 in a 29-day February gives min(31, 29) = 29.
            var day = Math.Min(dayOfMonth, DateTime.DaysInMonth(monthCursor.Year, monthCursor.Month));
            var occurrence = new DateTime(monthCursor.Year, monthCursor.Month, day) + definition.StartTime;

            if (occurrence >= from && occurrence <= to)
                yield return occurrence;

            monthCursor = monthCursor.AddMonths(1);
        }
    }

    private static int ParseDayOfMonth(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return 1;

        try
        {
            var config = JsonSerializer.Deserialize<Config>(json, JsonOptions);
            // Out-of-range values are clamped, so 0 becomes 1 and 40 becomes 31.
            return config == null ? 1 : Math.Clamp(config.DayOfMonth, 1, 31);
        }
        catch (JsonException)
        {
            return 1;
        }
    }

    private sealed class Config
    {
        [JsonPropertyName("day")]
        public int DayOfMonth { get; set; } = 1;
    }
}
