namespace RadioAutomation.Core.Models;

/// <summary>O que um slot do relógio toca.</summary>
public enum ClockItemKind
{
    Categoria,
    Pasta,
    Arquivo,
    HoraCerta,
    Temperatura,
    Category = Categoria,
    Folder = Pasta,
    FixedFile = Arquivo,
    Track = Arquivo,
    Command = Arquivo,
    Hour = HoraCerta,
    Temperature = Temperatura,
}
