using System.Collections.Generic;
using System.IO;

namespace RadioAutomation.Core.Models;

public class Clock
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string ColorHex { get; set; } = "#1565C0";
    /// <summary>
    /// Items are taken in Position order when the clock runs.
    /// </summary>
    public List<ClockItem> Items { get; set; } = new();
}

public class ClockItem
{
    public int Id { get; set; }
    public int ClockId { get; set; }
    /// <summary>
    /// Order of the slot inside the hour clock.
    /// </summary>
    public int Position { get; set; }
    public ClockItemKind Kind { get; set; }

    /// <summary>Para Kind = Categoria.</summary>
    public int? CategoryId { get; set; }
    /// <summary>Para Kind = Pasta.</summary>
    public string? FolderPath { get; set; }
    /// <summary>Para Kind = Arquivo (uma faixa específica do acervo).</summary>
    public int? TrackId { get; set; }
    /// <summary>
    /// Optional free text; Describe does not use it.
    /// </summary>
    public string? Label { get; set; }

    // Preenchidos nos SELECTs (JOIN), só para exibição.
    public string? CategoryName { get; set; }
    public string? CategoryColorHex { get; set; }
    public string? TrackTitle { get; set; }

    /// <summary>Rótulo curto para a grade de edição. Quando o JOIN correspondente não
    /// acha a linha (categoria/faixa removida), cai num texto explícito de "removida".</summary>
    public string Describe() => Kind switch
    {
        ClockItemKind.Categoria => CategoryName ?? "(categoria removida)",
        ClockItemKind.Pasta => FolderPath is null ? "(sem pasta)" : Path.GetFileName(FolderPath.TrimEnd('\\', '/')),
        ClockItemKind.Arquivo => TrackTitle ?? "(arquivo removido)",
        ClockItemKind.HoraCerta => "Hora certa",
        ClockItemKind.Temperatura => "Temperatura",
        _ => Kind.ToString(),
    };
}
