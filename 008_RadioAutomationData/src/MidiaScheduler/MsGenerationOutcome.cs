using RadioAutomation.Core.Models.MidiaScheduler;

namespace RadioAutomation.Data.MidiaScheduler;

/// <summary>
/// Resultado de um Gerar. A exportação da pasta de troca pode falhar sozinha (pendrive cheio,
/// rede caída); nesse caso <see cref="ExportError"/> diz o que houve.
/// </summary>
public class MsGenerationOutcome
{
    /// <summary>Grades geradas.</summary>
    public List<MsGradeFile> Grades { get; } = new();

    /// <summary>Avisos do gerador.</summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Number of grades written to the exchange folder; it can be lower than the number generated
    /// when the export fails.
    /// </summary>
    public int Exported { get; set; }

    /// <summary>Texto pronto para mostrar na tela, ou null se a pasta de troca recebeu tudo.</summary>
    public string? ExportError { get; set; }
}
