namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>Tradução de caminho: a pasta <see cref="From"/> deste PC é <see cref="To"/> no PC do ar.</summary>
public class MsPathMapping
{
    public string From { get; set; } = string.Empty;

    public string To { get; set; } = string.Empty;

    public bool IsValid => !string.IsNullOrWhiteSpace(From) && !string.IsNullOrWhiteSpace(To);

    /// <summary>O caminho como o PC do ar o vê; a tradução de pasta mais longa que cobre o caminho vence.</summary>
    public static string Apply(string path, IEnumerable<MsPathMapping>? mappings)
    {
        var mapping = Find(path, mappings);
        if (mapping is null)
            return path;

        var from = Trim(mapping.From);
        var to = Trim(mapping.To);
        var rest = path[from.Length..];
        // O resto do caminho segue o separador do destino (\\SERVIDOR\x ou /mnt/x).
        if (to.Contains('\\') && !to.Contains('/'))
            rest = rest.Replace('/', '\\');
        else if (to.Contains('/') && !to.Contains('\\'))
            rest = rest.Replace('\\', '/');
        return to + rest;
    }

    public static bool Covers(string path, IEnumerable<MsPathMapping>? mappings) => Find(path, mappings) is not null;

    private static MsPathMapping? Find(string path, IEnumerable<MsPathMapping>? mappings)
    {
        if (mappings is null || string.IsNullOrEmpty(path))
            return null;
        return mappings
            .Where(m => m.IsValid && IsUnderOrSame(path, Trim(m.From)))
            .OrderByDescending(m => Trim(m.From).Length)
            .FirstOrDefault();
    }

    private static bool IsUnderOrSame(string path, string folder) =>
        path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
        && (path.Length == folder.Length || path[folder.Length] is '\\' or '/');

    private static string Trim(string folder)
    {
        var trimmed = folder.Trim().TrimEnd('\\', '/');
        return trimmed.Length == 0 ? folder.Trim() : trimmed;
    }
}
