using RadioAutomation.Core.Enums;

namespace RadioAutomation.Core.Models;

public class SchedulerDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public SchedulerItemType ItemType { get; set; }
    public int? TargetId { get; set; }
    /// <summary>
    /// JSON command payload, read through SchedulerCommandPayload.
    /// </summary>
    public string? TargetPayload { get; set; }
    public SchedulerRecurrenceType RecurrenceType { get; set; }
    public string? RecurrenceConfig { get; set; }
    public TimeSpan StartTime { get; set; }
    /// <summary>
    /// Events default to hard time and priority 100 unless set otherwise.
    /// </summary>
    public bool IsHardTime { get; set; } = true;
    public bool OwnWindow { get; set; }
    public int? MaxDelayMinutes { get; set; }
    public int Priority { get; set; } = 100;
    public bool Enabled { get; set; } = true;
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }

    public string EventGroup { get; set; } = "Padrão";

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Quando true, os controles do player ficam travados enquanto este evento corre.
    /// False por padrão.
    /// </summary>
    public bool LockPlayerControls { get; set; }

    // Campo desnormalizado para a tela, não persistido (vem de um LEFT JOIN no SELECT).
    public string? TargetName { get; set; }
}
