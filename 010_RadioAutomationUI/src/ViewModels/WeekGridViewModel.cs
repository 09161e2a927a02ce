using System.Collections.Generic;

namespace RadioAutomation.UI.ViewModels;

/// <summary>
/// Linha da grade semanal (00-23): rótulo da hora + 7 células (segunda-domingo).
/// Cada célula contém o texto formatado do tipo/nome e a cor da etiqueta.
/// </summary>
public class WeekGridRow
{
    public string HourLabel { get; init; } = string.Empty;
    /// <summary>
    /// An uninitialised row binds to no cells rather than to null.
    /// </summary>
    public IReadOnlyList<WeekGridCell> Cells { get; init; } = System.Array.Empty<WeekGridCell>();
}

public class WeekGridCell
{
    public string Text { get; init; } = string.Empty;
    /// <summary>
    /// A cell built without a colour takes this value and so shows as an empty hour.
    /// </summary>
    public string ColorHex { get; init; } = "#16161A"; // sentinela = sem slot
}
