namespace RadioAutomation.Core.Models;

/// <summary>
/// Texto derivado das tags de uma faixa a partir de um formato com macros.
/// Macros: %ARTI (artista), %TITL (título), %ALBM (álbum), %GNRE (gênero),
/// %YEAR (ano), %CMNT (comentário).
/// </summary>
public static class TagFormatter
{
    /// <summary>Formato padrão: artista - título.</summary>
    public const string DefaultFormat = "%ARTI - %TITL";

    /// <summary>Explicação curta das macros, para exibição na interface.</summary>
    public const string Help = "Macros: %ARTI (artista) · %TITL (título) · %ALBM (álbum) · %GNRE (gênero) · %YEAR (ano) · %CMNT (comentário)";

    /// <summary>
    /// Aplica o formato à faixa: macros ausentes viram texto vazio e sinais
    /// de separação que ficaram sozinhos nas pontas (como em "Artista - ") são
    /// removidos.
    /// </summary>
    public static string Apply(string format, Track track)
    {
        // A blank format falls back to "%ARTI - %TITL"; %CMNT always becomes empty because the
        // comment tag is never read here.
        string? text = (string.IsNullOrWhiteSpace(format) ? DefaultFormat : format)
            .Replace("%ARTI", track.Artist ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("%TITL", track.Title, StringComparison.OrdinalIgnoreCase)
            .Replace("%ALBM", track.Album ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("%GNRE", track.Genre ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("%YEAR", track.Year?.ToString() ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("%CMNT", string.Empty, StringComparison.OrdinalIgnoreCase);

        // Trimming separators covers a missing artist: " - Song" becomes "Song". Separators in the
        // middle, such as "A -  - B", stay as they are.
        return text.Trim(' ', '-', '·', '|', '/', ':', ',').Trim();
    }
}
