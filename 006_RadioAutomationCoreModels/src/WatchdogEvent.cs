/*
 * Holds one playback watchdog alert: when it occurred, its kind and detail, the action taken, and
 * a nullable resolution time.
 */
using System;

namespace RadioAutomation.Core.Models;

/// <summary>Alerta/ocorrência do watchdog de reprodução.</summary>
public class WatchdogEvent
{
    public int Id { get; set; }
    public DateTime OccurredAt { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public string? ActionTaken { get; set; }
    public DateTime? ResolvedAt { get; set; }
}
