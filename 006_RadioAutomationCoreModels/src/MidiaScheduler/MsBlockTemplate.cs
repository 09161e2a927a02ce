namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>Modelo de bloco: a sequência de passos que se repete nos dias e no horário do modelo.</summary>
public class MsBlockTemplate
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public List<MsBlockStep> Steps { get; set; } = [];

    /// <summary>Dias da semana em que vale; vazio vale todos os dias.</summary>
    public HashSet<DayOfWeek> Weekdays { get; set; } = [];

    public int StartMinute { get; set; }

    public int EndMinute { get; set; } = 24 * 60;

    public bool IsBuiltIn { get; set; }

    public bool IsDefault { get; set; }

    /// <summary>O bloco padrão: músicas, comerciais e chamadas.</summary>
    public static List<MsBlockStep> DefaultSteps(int musicas, int comerciais, int chamadas) =>
    [
        new(MsStepKind.Musica, musicas),
        new(MsStepKind.Comercial, comerciais),
        new(MsStepKind.Chamada, chamadas),
    ];
}
