namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>Programa (blocos com intervalos) ou programete que um evento do calendário põe no ar.</summary>
public class MsProgramModel
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public MsProgramKind Kind { get; set; }

    /// <summary>Comerciais em cada intervalo entre blocos.</summary>
    public int BreakCommercials { get; set; }

    /// <summary>Chamadas em cada intervalo entre blocos.</summary>
    public int BreakChamadas { get; set; }

    public bool BreakHoraCerta { get; set; }

    public bool BreakAfterLastBlock { get; set; }

    public string? ComerciaisFolder { get; set; }

    public string? ChamadasFolder { get; set; }

    /// <summary>Pasta com a edição do dia: os blocos são os arquivos dela, em ordem de nome.</summary>
    public string? EditionFolder { get; set; }

    public MsProgrammeteSource ProgrammeteSource { get; set; }

    public string? ProgrammeteFolder { get; set; }

    public List<MsProgramSlot> Slots { get; set; } = [];
}
