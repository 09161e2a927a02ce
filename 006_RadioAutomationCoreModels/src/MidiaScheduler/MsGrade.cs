/*
 * Daily grade data: entry kinds and timing, the entries themselves, the per-day grade file, and a
 * natural comparer for ordering text such as file names.
 */
namespace RadioAutomation.Core.Models.MidiaScheduler;

public enum MsGradeEntryKind
{
    Musica,
    Comercial,
    Chamada,
    Programete,
    Vinheta,
    Arte,
    Institucional,
    Abertura,
    Encerramento,
    Bumper,
    Desconhecido,
    HoraCerta,
}

/// <summary>
/// WaitForBoundary and Soft share AguardarMusica's value and Absolute shares ForcarAlmoco's, so
/// they are interchangeable names.
/// </summary>
public enum MsEntryTiming
{
    AguardarMusica,
    ForcarAlmoco,
    WaitForBoundary = AguardarMusica,
    Soft = AguardarMusica,
    Absolute = ForcarAlmoco,
}

/// <summary>Compara textos tratando sequências de dígitos como números e o restante sem distinguir maiúsculas.</summary>
public sealed class MsNaturalComparer : IComparer<string>
{
    public static readonly MsNaturalComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        // i and j advance separately because digit runs of different lengths are consumed in one
        // step.
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                int xDigitStart = i, yDigitStart = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;
                // Numbers are compared by stripped length first, then digit by digit, so nothing
                // is parsed and no overflow occurs: 2 sorts before 10, and 007 equals 7, letting
                // the loop continue past it.
                string a = x[xDigitStart..i].TrimStart('0');
                string b = y[yDigitStart..j].TrimStart('0');
                int result = a.Length == b.Length ? string.CompareOrdinal(a, b) : a.Length.CompareTo(b.Length);
                if (result != 0) return result;
            }
            else
            {
                int result = char.ToLowerInvariant(x[i]).CompareTo(char.ToLowerInvariant(y[j]));
                if (result != 0) return result;
                i++;
                j++;
            }
        }

        // When one string is exhausted, the one with less text left sorts first, so a prefix
        // precedes its extensions.
        return (x.Length - i).CompareTo(y.Length - j);
    }
}

public class MsGradeEntry
{
    public int Seq { get; set; }

    public DateTime Start { get; set; }

    public MsGradeEntryKind Kind { get; set; }

    public MsEntryTiming Timing { get; set; }

    public string FilePath { get; set; }

    public string Title { get; set; }

    public string? Artist { get; set; }

    public int DurationMs { get; set; }

    public int Block { get; set; }

    public string? Reference { get; set; }
}

public class MsGradeFile
{
    public const int CurrentFormatVersion = 1;

    public int FormatVersion { get; set; } = CurrentFormatVersion;

    public string Generator { get; set; } = "Mídia Scheduler";

    /// <summary>
    /// Each new instance gets its own random 32-hex-digit revision unless it is overwritten.
    /// </summary>
    public string Revision { get; set; } = Guid.NewGuid().ToString("N");

    public DateTime GeneratedAt { get; set; }

    public DateOnly Date { get; set; }

    /// <summary>"grade_AAAA-MM-DD.json".</summary>
    public static string FileName(DateOnly date) => $"grade_{date:yyyy-MM-dd}.json";

    public string? TemplateName { get; set; }

    public List<MsGradeEntry> Items { get; set; } = [];

    public List<string> Warnings { get; set; } = [];
}
