/*
 * Per-day CSV log of what was played or skipped, each line tied to a grade by its date and
 * sequence number.
 */
namespace RadioAutomation.Core.Models.MidiaScheduler;

public enum MsPlayedResult
{
    Played,
    Skipped,
}

public class MsPlayedEntry
{
    /// <summary>"tocadas_AAAA-MM-DD.csv".</summary>
    public static string FileName(DateOnly date) => $"tocadas_{date:yyyy-MM-dd}.csv";

    public DateTime PlayedAt { get; set; }

    public DateOnly GradeDate { get; set; }

    public int Seq { get; set; }

    public MsPlayedResult Result { get; set; }

    public string FilePath { get; set; }

    public string? Note { get; set; }
}
