using RadioAutomation.Core.Enums;

namespace RadioAutomation.Core.Models;

/// <summary>Uma linha da lista: faixa, comando de lista ou item de evento.</summary>
public class PlaylistItem
{
    public int Id { get; set; }
    public int PlaylistId { get; set; }
    public int Position { get; set; }
    public PlaylistItemType ItemType { get; set; }
    public int? TrackId { get; set; }
    /// <summary>Preenchido quando o item vem com a faixa (JOIN em tracks).</summary>
    public Track? Track { get; set; }
    public int? StreamingSourceId { get; set; }
    /// <summary>Linha de comando (<c>#MRS-CMD:</c>) quando ItemType é Command.</summary>
    public string? CommandPayload { get; set; }
    public DateTime? PlannedStart { get; set; }
    public DateTime? PlannedEnd { get; set; }
    public DateTime? ActualStart { get; set; }
    public DateTime? ActualEnd { get; set; }
    /// <summary>Programado que sai da fila se não tocar até este instante.</summary>
    public DateTime? ExpiresAt { get; set; }
    public PlaylistItemStatus Status { get; set; }
    public int? SchedulerOccurrenceId { get; set; }
    public int? CampaignId { get; set; }
    public int? ClientId { get; set; }
}
