namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>Configurações do gerador, gravadas como JSON na tabela <c>settings</c>.</summary>
public class MsSettings
{
    public int ArtistSeparationSongs { get; set; } = 5;

    public int ArtistSeparationMinutes { get; set; } = 30;

    /// <summary>Janela diária da grade, em minutos desde a meia-noite (fim exclusivo).</summary>
    public int DailyStartMinute { get; set; }

    public int DailyEndMinute { get; set; } = 24 * 60;

    /// <summary>Quanto um evento do calendário pode se afastar do seu horário para esperar o fim da música.</summary>
    public int EventToleranceMinutes { get; set; } = 10;

    public string? ExchangeFolder { get; set; }

    public MsHoraCertaMode HoraCertaMode { get; set; }

    public HashSet<int> HoraCertaHours { get; set; } = [];

    /// <summary>Como o PC do ar enxerga as pastas deste computador.</summary>
    public List<MsPathMapping> PathMappings { get; set; } = [];

    /// <summary>A pasta de troca escolhida ou, sem nenhuma, a padrão em Documentos.</summary>
    public string GetExchangeFolder() => string.IsNullOrWhiteSpace(ExchangeFolder)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Midia Scheduler", "Troca")
        : ExchangeFolder.Trim();
}
