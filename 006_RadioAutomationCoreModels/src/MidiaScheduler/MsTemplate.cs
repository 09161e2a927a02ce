namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>Origens possíveis de um step gerado pelos segmentos (ordem = display da lista).</summary>
public enum MsStepKind
{
    Musica,
    DuploAleatorio,
    Comercial,
    Chamada,
    Programete,
    VinhetaArte,
    Complemento,
    HoraCerta,
    Vinheta = VinhetaArte,
}

public class MsBlockStep
{
    public MsStepKind Kind { get; set; }

    /// <summary>
    /// The defaults of 1 and enabled apply when the parameterless constructor is used, for example
    /// by a deserializer.
    /// </summary>
    public int Quantity { get; set; } = 1;

    public bool Enabled { get; set; } = true;

    public MsBlockStep()
    {
    }

    /// <summary>Construtor de conveniência para a camada de domínio/testes.</summary>
    public MsBlockStep(MsStepKind kind, int quantity, bool enabled = true)
    {
        Kind = kind;
        Quantity = quantity;
        Enabled = enabled;
    }
}
