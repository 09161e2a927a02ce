namespace RadioAutomation.Core.Models;

/// <summary>Uma linha do log de reprodução (emissão de verdade).</summary>
public class PlayLogEntry
{
    public int Id { get; set; }
    public DateTime PlayedAt { get; set; }
    /// <summary>
    /// Free text rather than an enum; any value outside the listed ones is stored as given.
    /// </summary>
    public string ItemType { get; set; } = "track"; // track / comercial / vinheta / jingle

    public int? TrackId { get; set; }
    public int? CartId { get; set; }
    public int? CampaignId { get; set; }
    public int? ClientId { get; set; }

    /// <summary>"Cliente · Campanha", resolvido quando o item toca (dado de negócio do snapshot).</summary>
    public string? ClientName { get; set; }
    public string? CampaignName { get; set; }
    /// <summary>
    /// Copied when the item plays, so the log keeps the title as it was even if the library track
    /// is later renamed or removed.
    /// </summary>
    public string TitleSnapshot { get; set; } = string.Empty;
    public string? ArtistSnapshot { get; set; }
    public int? DurationMs { get; set; }
    /// <summary>
    /// Source and Status are free strings with defaults, so a writer that sets neither logs a
    /// manual, played entry.
    /// </summary>
    public string Source { get; set; } = "manual"; // manual / clock / playlist / grid
    public string Status { get; set; } = "tocado";
    public int? OperatorId { get; set; }
}
