/*
 * Plain settable properties describing one scheduled event, with defaults and no validation or
 * checks between fields.
 */
namespace RadioAutomation.Api;

public sealed class EventDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults when a field is not set: an enabled event of count 1 at 00:00, priority 100, no
    /// days and the group Padrão.
    /// </summary>
    public string Kind { get; set; } = "arquivo";
    public int Count { get; set; } = 1;
    public string Time { get; set; } = "00:00";
    public int[] Days { get; set; } = Array.Empty<int>();
    public int Priority { get; set; } = 100;
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// TrackId, ListId and Command are all optional; nothing here decides which one applies.
    /// </summary>
    public int? TrackId { get; set; }
    public int? ListId { get; set; }
    public string? Command { get; set; }
    public int[] ExtraHours { get; set; } = Array.Empty<int>();
    public int Minutes { get; set; }
    public string? Date { get; set; }
    public string EventGroup { get; set; } = "Padrão";
    public bool HardTime { get; set; }
    public int? MaxDelayMinutes { get; set; }
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }
    public string? TargetName { get; set; }
    public string? Folder { get; set; }
    public string? Path { get; set; }
    public int? IntervalMinutes { get; set; }
    public bool OwnWindow { get; set; }
    public bool LockPlayerControls { get; set; }
}
