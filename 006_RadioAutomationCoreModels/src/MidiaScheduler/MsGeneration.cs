/*
 * Data passed into and out of schedule generation: the request with the days to cover, the
 * produced grades and warnings, and per-pool cycle state.
 */
namespace RadioAutomation.Core.Models.MidiaScheduler;

public class MsCycleState
{
    public string PoolKey { get; set; } = string.Empty;

    public List<string> Remaining { get; set; } = [];

    public List<string> Recent { get; set; } = [];

    public int CycleNumber { get; set; } = 1;
}

public record MsMusicHistoryEntry(string FilePath, string ArtistKey, DateTime Start);

public class MsGenerationRequest
{
    public DateOnly FirstDay { get; set; }

    /// <summary>
    /// Defaults to 1, covering only FirstDay.
    /// </summary>
    public int Days { get; set; } = 1;

    public int? ForcedTemplateId { get; set; }

    public int? Seed { get; set; }
}

public class MsGenerationResult
{
    public List<MsGradeFile> Grades { get; } = [];

    public List<MsCycleState> Cycles { get; } = [];

    public List<string> Warnings { get; } = [];
}
