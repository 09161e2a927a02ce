/*
 * Records one dated firing of a scheduler definition: when it is due, its status, when it actually
 * triggered, and optionally the definition itself.
 */
using System;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Models;

public class SchedulerOccurrence
{
    public int Id { get; set; }
    public int DefinitionId { get; set; }
    public DateTime OccurrenceAt { get; set; }
    public SchedulerOccurrenceStatus Status { get; set; }
    public DateTime? TriggeredAt { get; set; }
    public DateTime CreatedAt { get; set; }

    public SchedulerDefinition? Definition { get; set; }
}
