/*
 * Writes play log entries to a semicolon-separated CSV file: a fixed header row, then one line per
 * entry in the order given. Free-text fields pass through Escape. The whole text is written in one
 * call as UTF-8 with a byte order mark.
 */
using System.Globalization;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Reporting;

/// <summary>Exporta o comprovante de veiculacao para CSV (separador ';', UTF-8 com BOM para o Excel abrir certo).</summary>
public static class CsvExporter
{
    public static void Export(string filePath, IReadOnlyList<PlayLogEntry> entries)
    {
        // Invariant culture keeps dates and numbers the same on any machine locale.
        var culture = CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("DataHora;Titulo;Artista;Cliente;Campanha;DuracaoSegundos;Origem;Status");

        foreach (var entry in entries)
        {
            // Duration is truncated to whole seconds, so 95900 ms gives 95. A null duration gives
            // an empty field. Source and Status are not escaped.
            sb.AppendLine(string.Join(';',
                entry.PlayedAt.ToString("yyyy-MM-dd HH:mm:ss", culture),
                Escape(entry.TitleSnapshot),
                Escape(entry.ArtistSnapshot ?? ""),
                Escape(entry.ClientName ?? ""),
                Escape(entry.CampaignName ?? ""),
                entry.DurationMs is int ms ? (ms / 1000).ToString(culture) : "",
                entry.Source,
                entry.Status));
        }

        File.WriteAllText(filePath, sb.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>
    /// Fields with ';' or '"' are quoted, with inner quotes doubled: a"b;c becomes "a""b;c".
    /// </summary>
    private static string Escape(string value)
        => value.Contains(';') || value.Contains('"') ? $"\"{value.Replace("\"", "\"\"")}\"" : value;
}
