using System.Text.Json;
using System.Text.Json.Serialization;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Scheduler;

/// <summary>
/// Versioned <c>events.json</c> interchange format for the on-air scheduler.
/// </summary>
public static class EventsFile
{
    /// <summary>
    /// Enums are written as names rather than numbers, so reordering enum members does not change
    /// what existing files mean.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// One schedulable item in the interchange format. Carries both the payload id (context, used
    /// for playlist resolution) and the resolved file path (so a station without the source library
    /// needs no catalogue lookup).
    /// </summary>
    public sealed record Entry(
        string Name,
        SchedulerItemType ItemType,
        string TargetPayload,
        string? TargetFilePath,
        SchedulerRecurrenceType RecurrenceType,
        string? RecurrenceConfig,
        string StartTime,
        bool IsHardTime,
        int? MaxDelayMinutes,
        int Priority,
        DateTime? ValidFrom,
        DateTime? ValidUntil,
        bool Enabled);

    public sealed record Document(int Version, List<Entry> Events);

    /// <summary>Export scheduler definitions. <paramref name="trackPath"/> resolves a track id to its file path.</summary>
    public static string Export(IEnumerable<SchedulerDefinition> definitions, Func<int, string?> trackPath)
    {
        // TargetFilePath is filled only when TargetId has a value and the item type plays a single
        // audio file. Otherwise it is null, and WhenWritingNull leaves the property out of the
        // JSON.
        var entries = definitions.Select(d => new Entry(
            d.Name, d.ItemType, d.TargetPayload,
            d.TargetId is int id && IsTrackTarget(d.ItemType) ? trackPath(id) : null,
            d.RecurrenceType, d.RecurrenceConfig,
            d.StartTime.ToString(@"hh\:mm\:ss"),
            d.IsHardTime, d.MaxDelayMinutes, d.Priority, d.ValidFrom, d.ValidUntil, d.Enabled)).ToList();
        // Version is always written as 1. Parse does not check it, so a file with any other
        // version number is read with this same Entry shape.
        return JsonSerializer.Serialize(new Document(1, entries), Options);
    }

    private static bool IsTrackTarget(SchedulerItemType type) =>
        type is SchedulerItemType.Track or SchedulerItemType.Jingle or SchedulerItemType.Imaging or SchedulerItemType.Adverts;

    /// <summary>
    /// Literal "null" JSON, or a document without events, gives an empty list. Malformed JSON still
    /// throws JsonException.
    /// </summary>
    public static IReadOnlyList<Entry> Parse(string json) =>
        JsonSerializer.Deserialize<Document>(json, Options)?.Events ?? new List<Entry>();
}
