namespace RadioAutomation.Core.Models;

/// <summary>O que está no ar (ou o próximo): item da lista, faixa e posição.</summary>
public class NowPlayingInfo
{
    public int? PlaylistItemId { get; init; }
    public int? TrackId { get; init; }
    public string Title { get; init; } = string.Empty;
    public string? Artist { get; init; }
    public string? CategoryName { get; init; }
    public string? CoverArtPath { get; init; }
    public TimeSpan Position { get; init; }
    public TimeSpan Duration { get; init; }
    public TimeSpan Remaining => Duration > Position ? Duration - Position : TimeSpan.Zero;
}
