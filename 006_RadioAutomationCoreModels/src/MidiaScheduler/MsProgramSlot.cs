namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>Cartão de um programa: o arquivo de uma abertura, bloco, saída/volta de bloco ou encerramento.</summary>
public class MsProgramSlot
{
    public int Id { get; set; }

    public int ModelId { get; set; }

    public MsSlotRole Role { get; set; }

    /// <summary>Número do bloco (1, 2, 3…) nos cartões de bloco; 0 nos demais.</summary>
    public int Position { get; set; }

    public string? FilePath { get; set; }

    public bool IsEmpty => string.IsNullOrWhiteSpace(FilePath);
}
