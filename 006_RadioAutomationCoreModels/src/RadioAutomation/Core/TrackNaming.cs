using System.Text.RegularExpressions;

namespace RadioAutomation.Core;

/// <summary>
/// Utilidades de nomenclatura de arquivos. Convenções codificadas:
///
/// - "tilde-segundos": palavra_resto~4.7.mp3 = sobreposição de 4,7 segundos.
/// </summary>
public static class TrackNaming
{
    // "~N.N" ao final do nome (sem extensão), 0-30 s.
    private static readonly Regex Overlap = new(@"~(\d+(?:[.,]\d+)?)$", RegexOptions.Compiled);

    /// <summary>
    /// Sobreposição em milissegundos a partir do padrão "~N.N" ao final do nome do
    /// arquivo, ou null se ausente ou inválido. Ex.: "bloco1~6.3.mp3" → 6300.
    /// </summary>
    public static int? OverlapMs(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        // The extension is stripped first, so "bloco1~6.3.mp3" matches on "bloco1~6.3".
        string name = Path.GetFileNameWithoutExtension(filePath.Trim());
        Match m = Overlap.Match(name);
        if (!m.Success)
        {
            return null;
        }

        if (!double.TryParse(
                m.Groups[1].Value.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double secs))
        {
            return null;
        }

        // Clamp de 0 a 30 s.
        secs = Math.Clamp(secs, 0, 30);
        // Rounded to the nearest ms: 4.7 s becomes 4700.
        return (int)Math.Round(secs * 1000);
    }
}
