namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>
/// Estado do estúdio, gravado em <c>status.json</c>: se está no ar, o que toca,
/// as grades importadas, os erros e os arquivos que faltam.
/// </summary>
public class MsStudioStatus
{
    public const string FileName = "status.json";

    /// <summary>Sem renovação há mais que isso, o estado é considerado desatualizado.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(3);

    public DateTime UpdatedAt { get; set; }

    public string? Station { get; set; }

    public bool OnAir { get; set; }

    public string? NowPlaying { get; set; }

    /// <summary>Grades importadas pelo estúdio.</summary>
    public Dictionary<string, string> ImportedGrades { get; set; } = [];

    /// <summary>Erros reportados pelo estúdio.</summary>
    public List<string> Errors { get; set; } = [];

    /// <summary>Caminhos previstos pelas grades que o estúdio não encontra.</summary>
    public List<string> MissingFiles { get; set; } = [];
}
