namespace RadioAutomation.Core.Models;

public class CommercialSpot
{
    public int Id { get; set; }
    public int CampaignId { get; set; }
    public int TrackId { get; set; }
    public int InsertionsPerDay { get; set; } = 1;
    public int Priority { get; set; } = 100;
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidUntil { get; set; }
    public bool IsTemporary { get; set; }
    public int? ReplacesSpotId { get; set; }

    // Preenchidos em queries (JOIN) — não persistidos.
    public Track? Track { get; set; }

    /// <summary>Texto de vigência do spot para a UI ("dd/MM – dd/MM", "até dd/MM", "a partir dd/MM" ou vazio).</summary>
    public string VigenciaText
    {
        get
        {
            if (!ValidFrom.HasValue && !ValidUntil.HasValue)
            {
                return string.Empty;
            }
            if (ValidFrom.HasValue && ValidUntil.HasValue)
            {
                // Only day and month are shown, so the year cannot be told from this text.
                return $"{ValidFrom:dd/MM} – {ValidUntil:dd/MM}";
            }
            // Only one of the two dates is set here. A lone ValidFrom reads "a partir dd/MM" and a
            // lone ValidUntil reads "até dd/MM".
            return ValidFrom.HasValue ? $"a partir {ValidFrom:dd/MM}" : $"até {ValidUntil:dd/MM}";
        }
    }
}
