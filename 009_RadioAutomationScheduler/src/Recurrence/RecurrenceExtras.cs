using System.Text.Json;
using System.Text.Json.Serialization;

namespace RadioAutomation.Scheduler.Recurrence;

/// <summary>
/// Extensões de execução que temperam cada recorrência, vindas do RecurrenceConfig:
/// ExtraHours (horas extras no mesmo dia → "dizer hora" múltiplas vezes) e
/// IntervalMinutes (a programação passa a repetir a cada X minutos ao longo do dia,
/// substituindo o horário único). Independem da recorrência.
/// </summary>
public sealed record RecurrenceExtras(
    IReadOnlyList<int> ExtraHours,
    int? IntervalMinutes)
{
    public static readonly RecurrenceExtras None = new([], null);

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Lê ExtraHours/IntervalMinutes do RecurrenceConfig; ausentes ou inválidos
    /// viram "sem extensões" (comportamento legado).
    /// </summary>
    public static RecurrenceExtras Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return None;

        try
        {
            var config = JsonSerializer.Deserialize<Config>(json, JsonOptions);
            if (config == null)
                return None;

            var extraHours = (config.ExtraHours ?? Array.Empty<int>())
                .Where(h => h >= 0 && h <= 23)
                .Distinct()
                .OrderBy(h => h)
                .ToArray();

            // Zero, negative or null turns the interval off; values above 1440 are capped at one
            // run per day.
            int? interval = config.IntervalMinutes is > 0 ? Math.Clamp(config.IntervalMinutes.Value, 1, 1440) : null;

            return new RecurrenceExtras(extraHours, interval);
        }
        catch (JsonException)
        {
            return None;
        }
    }

    /// <summary>
    /// Mescla as extensões no RecurrenceConfig típico da recorrência (JSON livre do
    /// construtor de programação), preservando as chaves atuais. Listas vazias e
    /// intervalo nulo/zero removem as chaves → desligado, como antes.
    /// </summary>
    public static string? Merge(string? typeSpecificJson, IReadOnlyList<int> extraHours, int? intervalMinutes)
    {
        var dict = string.IsNullOrWhiteSpace(typeSpecificJson)
            ? new Dictionary<string, object?>()
            : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(typeSpecificJson, JsonOptions)!
                .ToDictionary(kv => kv.Key, kv => (object?)kv.Value);

        if (extraHours.Count > 0)
            dict["extraHours"] = extraHours;
        else
            dict.Remove("extraHours");

        if (intervalMinutes is > 0)
            dict["intervalMinutes"] = intervalMinutes.Value;
        else
            dict.Remove("intervalMinutes");

        // Null when no keys remain, so the config is cleared instead of becoming "{}".
        return dict.Count == 0 ? null : JsonSerializer.Serialize(dict);
    }

    /// <summary>
    /// As ocorrências de uma recorrência-base, já expandidas: horas extras são duplicações da
    /// ocorrência (mesmo dia, outros horários); intervalo substitui pelas execuções recorrentes
    /// do dia. Tudo dentro de [from, to].
    /// </summary>
    public IEnumerable<DateTime> Expand(DateTime baseAt, DateTime from, DateTime to)
    {
        if (IntervalMinutes is { } interval)
        {
            // O dia inteiro em passos fixos: 00:00 + 5min = 00:05 + 5min = ...
            var t = baseAt.Date;
            // Steps start at midnight of the base day, not at baseAt, and stop before the next
            // midnight. 90 min gives 00:00, 01:30, … 22:30.
            while (t < baseAt.Date.AddDays(1))
            {
                if (t >= from && t <= to)
                    yield return t;

                t = t.AddMinutes(interval);
            }

            yield break;
        }

        if (baseAt >= from && baseAt <= to)
            yield return baseAt;

        foreach (var hour in ExtraHours)
        {
            // Keeps the base minute and second: base 08:15 with extra hour 14 gives 14:15. An
            // extra hour equal to the base hour repeats the same instant.
            var extra = new DateTime(baseAt.Year, baseAt.Month, baseAt.Day, hour, baseAt.Minute, baseAt.Second, baseAt.Kind);
            if (extra >= from && extra <= to)
                yield return extra;
        }
    }

    private sealed class Config
    {
        [JsonPropertyName("extraHours")]
        public int[]? ExtraHours { get; set; }

        [JsonPropertyName("intervalMinutes")]
        public int? IntervalMinutes { get; set; }
    }
}
