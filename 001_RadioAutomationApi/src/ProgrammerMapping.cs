/*
 * Converts between the scheduling screen's event DTO and the stored SchedulerDefinition, in both
 * directions. Validate is meant to run before ToDefinition, since ToDefinition parses Time and
 * Command with throwing calls. ToDefinition picks the item type from Kind and the recurrence from
 * Date/Days. It then folds extra hours and the interval into the same RecurrenceConfig JSON
 * through MergeExtras. ToDto reverses this, reading that JSON back through ParseExtras and
 * ReadCount. It falls back to defaults when the stored JSON is missing or malformed.
 */
using System.Text.Json;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Api;

/// <summary>
/// Ponte do evento do Programador (DTO amigável) para a definição técnica de
/// agendamento (<see cref="SchedulerDefinition"/>): interpreta cada tipo no
/// ItemType/TargetPayload certo e monta a recorrência. Sem estado.
/// </summary>
public static class ProgrammerMapping
{
    /// <summary>
    /// Accepted Kind values; Contains uses ordinal, case-sensitive matching, so "Comando" fails
    /// validation.
    /// </summary>
    public static readonly string[] Kinds = { "arquivo", "programa", "programete", "vinheta", "comando", "lista" };

    /// <summary>Valida o DTO; retorna o erro em português ou null se válido.</summary>
    public static string? Validate(EventDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Name))
            return "Dê um nome ao evento.";
        if (!Kinds.Contains(dto.Kind))
            return "Tipo de evento inválido.";
        // Time must be two-digit hours and minutes with a colon, such as "07:30"; ToDefinition and
        // ToDto use the same format.
        if (!TimeSpan.TryParseExact(dto.Time, "hh\\:mm", null, out _))
            return "Horário inválido (use HH:mm).";

        if (dto.Kind == "comando")
        {
            if (!Enum.TryParse(dto.Command, true, out SchedulerCommand cmd))
                return "Comando inválido.";
            // The "or" belongs to the pattern, so this reads as (LoadFolder or PlayRandom) and no
            // folder chosen.
            if (cmd is SchedulerCommand.LoadFolder or SchedulerCommand.PlayRandom && string.IsNullOrWhiteSpace(dto.Folder))
                return "Escolha a pasta.";
            // Only PlayRandom uses Count here; LoadFolder is later built with a count of 0.
            if (cmd == SchedulerCommand.PlayRandom && dto.Count is < 1 or > 50)
                return "Quantidade inválida (1 a 50).";
            if (cmd == SchedulerCommand.LoadList && string.IsNullOrWhiteSpace(dto.Path))
                return "Escolha a playlist salva.";
        }
        else if (dto.Kind == "lista")
        {
            if (dto.ListId == null) return "Escolha a lista que vai tocar.";
            // A list event accepts 0 to 500, unlike PlayRandom's 1 to 50.
            if (dto.Count is < 0 or > 500) return "Quantidade de músicas inválida.";
        }
        else // arquivo | programa | programete | vinheta
        {
            if (dto.TrackId == null) return "Escolha o arquivo que vai tocar.";
        }

        // A null Date is allowed and means no fixed date; when present, it is kept as the original
        // string.
        if (dto.Date != null && !DateTime.TryParseExact(dto.Date, "yyyy-MM-dd", null,
                System.Globalization.DateTimeStyles.None, out _))
            return "Data inválida.";
        if (dto.Days.Any(d => d is < 0 or > 6)) return "Dia da semana inválido.";
        // A null MaxDelayMinutes passes; only negative values are rejected.
        if (dto.MaxDelayMinutes is < 0) return "Atraso máximo inválido.";
        return null;
    }

    /// <summary>Converte o DTO na definição técnica.</summary>
    public static SchedulerDefinition ToDefinition(EventDto dto)
    {
        // Assumes the DTO already passed Validate; an invalid Time would make ParseExact throw.
        var d = new SchedulerDefinition
        {
            Id = dto.Id,
            Name = dto.Name.Trim(),
            StartTime = TimeSpan.ParseExact(dto.Time, "hh\\:mm", null),
            IsHardTime = dto.HardTime,
            MaxDelayMinutes = dto.MaxDelayMinutes,
            Priority = dto.Priority,
            ValidFrom = dto.ValidFrom,
            ValidUntil = dto.ValidUntil,
            Enabled = dto.Enabled,
            OwnWindow = dto.OwnWindow,
            LockPlayerControls = dto.LockPlayerControls && dto.OwnWindow,
            EventGroup = string.IsNullOrWhiteSpace(dto.EventGroup) ? "Padrão" : dto.EventGroup.Trim()
        };

        switch (dto.Kind)
        {
            case "comando":
                d.ItemType = SchedulerItemType.Command;
                // ignoreCase matches Validate, which also parses case-insensitively.
                var cmd = Enum.Parse<SchedulerCommand>(dto.Command, ignoreCase: true);
                d.TargetPayload = cmd switch
                {
                    SchedulerCommand.LoadFolder => SchedulerCommandPayload.BuildFolder(cmd, dto.Folder!.Trim(), 0),
                    SchedulerCommand.PlayRandom => SchedulerCommandPayload.BuildFolder(cmd, dto.Folder!.Trim(), dto.Count),
                    SchedulerCommand.LoadList => SchedulerCommandPayload.BuildLoadList(dto.Path!.Trim()),
                    _ => SchedulerCommandPayload.Build(cmd, dto.Minutes)
                };
                break;
            case "lista":
                d.ItemType = SchedulerItemType.List;
                d.TargetId = dto.ListId;
                // Stores the song count as {"count":n}; ReadCount reads it back, defaulting to 1.
                d.TargetPayload = JsonSerializer.Serialize(new { count = dto.Count });
                break;
            case "vinheta":
                d.ItemType = SchedulerItemType.Jingle;
                d.TargetId = dto.TrackId;
                break;
            case "programa":
            case "programete":
                d.ItemType = SchedulerItemType.Topic;
                d.TargetId = dto.TrackId;
                // Programa and programete share the Topic type and are told apart only by this
                // payload string.
                d.TargetPayload = dto.Kind; // "programa" | "programete"
                break;
            default: // arquivo
                d.ItemType = SchedulerItemType.Track;
                d.TargetId = dto.TrackId;
                break;
        }

        // Duplicates are dropped and days sorted, so [3,1,3] becomes [1,3].
        var distinctDays = dto.Days.Distinct().OrderBy(x => x).ToArray();
        string? typeSpecific = null;
        // A specific Date takes precedence over any Days.
        if (dto.Date != null)
        {
            d.RecurrenceType = SchedulerRecurrenceType.Date;
            typeSpecific = JsonSerializer.Serialize(new { date = dto.Date });
        }
        else if (distinctDays.Length == 0 || distinctDays.Length == 7)
        {
            d.RecurrenceType = SchedulerRecurrenceType.Daily;
        }
        else
        {
            d.RecurrenceType = SchedulerRecurrenceType.Weekly;
            typeSpecific = JsonSerializer.Serialize(new { days = distinctDays });
        }

        // RecurrenceConfig can end up null when there is no date, no days, no extra hours and no
        // interval.
        d.RecurrenceConfig = MergeExtras(typeSpecific, dto.ExtraHours, dto.IntervalMinutes);
        return d;
    }

    /// <summary>Converte a definição técnica de volta no DTO (inverso de ToDefinition).</summary>
    public static EventDto ToDto(SchedulerDefinition d)
    {
        // Extras are read first so they are set on the DTO whatever the item type.
        var (extraHours, intervalMinutes) = ParseExtras(d.RecurrenceConfig);
        var dto = new EventDto
        {
            Id = d.Id,
            Name = d.Name,
            Time = d.StartTime.ToString("hh\\:mm"),
            HardTime = d.IsHardTime,
            MaxDelayMinutes = d.MaxDelayMinutes,
            Priority = d.Priority,
            ValidFrom = d.ValidFrom,
            ValidUntil = d.ValidUntil,
            Enabled = d.Enabled,
            OwnWindow = d.OwnWindow,
            LockPlayerControls = d.LockPlayerControls,
            EventGroup = d.EventGroup,
            TargetName = d.TargetName,
            ExtraHours = extraHours,
            IntervalMinutes = intervalMinutes
        };

        switch (d.ItemType)
        {
            case SchedulerItemType.Command:
                dto.Kind = "comando";
                // All three parsers read the same payload; fields they return empty or zero are
                // left at the DTO's defaults.
                var (cmd, minutes) = SchedulerCommandPayload.Parse(d.TargetPayload);
                dto.Command = cmd.ToString();
                dto.Minutes = minutes;
                var (folder, count) = SchedulerCommandPayload.ParseFolder(d.TargetPayload);
                if (folder.Length > 0) dto.Folder = folder;
                // A stored count of 0, as LoadFolder writes, leaves dto.Count at its default.
                if (count > 0) dto.Count = count;
                var path = SchedulerCommandPayload.ParseLoadListPath(d.TargetPayload);
                if (path.Length > 0) dto.Path = path;
                break;
            case SchedulerItemType.List:
                dto.Kind = "lista";
                dto.ListId = d.TargetId;
                dto.Count = ReadCount(d.TargetPayload);
                break;
            case SchedulerItemType.Jingle:
                dto.Kind = "vinheta";
                dto.TrackId = d.TargetId;
                break;
            case SchedulerItemType.Topic:
                // Any payload other than "programete", including null, maps back to "programa".
                dto.Kind = d.TargetPayload == "programete" ? "programete" : "programa";
                dto.TrackId = d.TargetId;
                break;
            default:
                dto.Kind = "arquivo";
                dto.TrackId = d.TargetId;
                break;
        }

        if (!string.IsNullOrWhiteSpace(d.RecurrenceConfig))
        {
            try
            {
                using var cfg = JsonDocument.Parse(d.RecurrenceConfig);
                // Days are read only for Weekly and the date only for Date, so Daily gets no days,
                // matching the 0-or-7 rule in ToDefinition.
                if (d.RecurrenceType == SchedulerRecurrenceType.Weekly && cfg.RootElement.TryGetProperty("days", out var days))
                    dto.Days = days.EnumerateArray().Select(e => e.GetInt32()).ToArray();
                if (d.RecurrenceType == SchedulerRecurrenceType.Date && cfg.RootElement.TryGetProperty("date", out var date))
                    dto.Date = date.GetString();
            }
            catch (JsonException)
            {
            }
        }
        return dto;
    }

    /// <summary>Junta o específico de recorrência com horários extras e intervalo no mesmo JSON.</summary>
    private static string? MergeExtras(string? typeSpecificJson, IReadOnlyList<int> extraHours, int? intervalMinutes)
    {
        // The type-specific JSON always comes from ToDefinition as an object, so it deserializes
        // to a key-value map that the extras are added to.
        var cfg = string.IsNullOrWhiteSpace(typeSpecificJson)
            ? new Dictionary<string, object>()
            : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(typeSpecificJson)!
                .ToDictionary(kv => kv.Key, kv => (object)kv.Value);

        // Out-of-range hours are dropped, then deduplicated and sorted: [25,8,8,6] gives [6,8].
        var hours = extraHours.Where(h => h is >= 0 and <= 23).Distinct().OrderBy(h => h).ToArray();
        // An empty list removes the key instead of writing an empty array.
        if (hours.Length > 0) cfg["extraHours"] = hours; else cfg.Remove("extraHours");

        // Only positive intervals are kept, capped at a day: 2000 becomes 1440.
        if (intervalMinutes is > 0) cfg["intervalMinutes"] = Math.Clamp(intervalMinutes.Value, 1, 24 * 60);
        else cfg.Remove("intervalMinutes");

        // An empty map yields null rather than "{}".
        return cfg.Count == 0 ? null : JsonSerializer.Serialize(cfg);
    }

    /// <summary>
    /// Reverses MergeExtras; a missing key yields an empty array or null.
    /// </summary>
    private static (int[] ExtraHours, int? IntervalMinutes) ParseExtras(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return (Array.Empty<int>(), null);
        try
        {
            using var d = JsonDocument.Parse(json);
            var hours = d.RootElement.TryGetProperty("extraHours", out var h)
                ? h.EnumerateArray().Select(e => e.GetInt32()).ToArray()
                : Array.Empty<int>();
            // A non-integer intervalMinutes value reads as null instead of throwing.
            int? interval = d.RootElement.TryGetProperty("intervalMinutes", out var i) && i.TryGetInt32(out var n)
                ? n
                : null;
            return (hours, interval);
        }
        catch (JsonException)
        {
            // Malformed JSON yields no extras, so ToDto still returns a DTO.
            return (Array.Empty<int>(), null);
        }
    }

    /// <summary>
    /// Returns 1 for an empty payload, a missing or non-integer "count", or malformed JSON; a
    /// stored 0 is returned as 0.
    /// </summary>
    private static int ReadCount(string? payload)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(payload)) return 1;
            using var d = JsonDocument.Parse(payload);
            return d.RootElement.TryGetProperty("count", out var c) && c.TryGetInt32(out var n) ? n : 1;
        }
        catch (JsonException)
        {
            return 1;
        }
    }

    /// <summary>Evento do Programador (simples) — inclui Command e List.</summary>
    public static bool IsProgrammerEvent(SchedulerDefinition d) =>
        (d.ItemType is SchedulerItemType.Track or SchedulerItemType.Jingle or SchedulerItemType.Topic or SchedulerItemType.Command or SchedulerItemType.List)
        && d.RecurrenceType is SchedulerRecurrenceType.Daily or SchedulerRecurrenceType.Weekly or SchedulerRecurrenceType.Monthly or SchedulerRecurrenceType.Date;

}
