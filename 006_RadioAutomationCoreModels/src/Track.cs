using System;

namespace RadioAutomation.Core.Models;

/// <summary>Faixa de áudio do acervo.</summary>
public class Track
{
    public int Id { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string FileHash { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Artist { get; set; }
    public string? Album { get; set; }
    public int? Year { get; set; }
    public string? Genre { get; set; }
    /// <summary>
    /// CategoryId can be null, so a track may have no category.
    /// </summary>
    public int? CategoryId { get; set; }

    /// <summary>Preenchido quando o Track vem de uma consulta com JOIN em categories.</summary>
    public string? CategoryName { get; set; }
    /// <summary>Cor "#RRGGBB" da categoria (o desk pinta cada faixa da cor de sua categoria).</summary>
    public string? CategoryColorHex { get; set; }
    public int DurationMs { get; set; }
    public int? SampleRate { get; set; }
    public int? Channels { get; set; }
    public int? BitrateKbps { get; set; }
    public double? IntegratedLufs { get; set; }
    public double? PeakDb { get; set; }
    /// <summary>
    /// Play section runs from CueInMs to CueOutMs, or to the end of the file when CueOutMs is null.
    /// </summary>
    public int CueInMs { get; set; }

    /// <summary>Fim do trecho a tocar; null = do cue_in até o fim do arquivo.</summary>
    public int? CueOutMs { get; set; }
    public int IntroMs { get; set; }
    public int FadeInMs { get; set; }
    public int FadeOutMs { get; set; }
    public string? CoverArtPath { get; set; }
    public int PlayCount { get; set; }
    public DateTime? LastPlayedAt { get; set; }

    /// <summary>Marcada "excluída": some das buscas mas continua no disco.</summary>
    public bool IsDeleted { get; set; }
    public DateTime AddedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Full file length from DurationMs, not trimmed to the cue points.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromMilliseconds(DurationMs);
}
