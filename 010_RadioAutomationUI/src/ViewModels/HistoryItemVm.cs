using RadioAutomation.Core.Models;

namespace RadioAutomation.UI.ViewModels;

/// <summary>
/// Item da coluna <c>Historico</c>: início, título, artista, duração, tipo, se foi pulado
/// e o texto de detalhe.
/// </summary>
public sealed record HistoryItemVm(string TimeText, string Title, string Artist,
    string DurationText, string Kind, bool Skipped, string ToolTip)
{
    /// <summary>Uma linha do log de reprodução, como o painel mostra.</summary>
    public HistoryItemVm(PlayLogEntry e) : this(
        e.PlayedAt.ToString("HH:mm:ss"),
        e.TitleSnapshot,
        e.ArtistSnapshot ?? string.Empty,
        e.DurationMs is int ms ? TimeSpan.FromMilliseconds(ms).ToString(@"mm\:ss") : string.Empty,
        e.ItemType,
        e.Status == "pulado",
        string.Join(" · ", new[] { e.ClientName, e.CampaignName, e.Source, e.Status }
            .Where(s => !string.IsNullOrEmpty(s))))
    {
    }
}
