namespace RadioAutomation.UI.ViewModels;

/// <summary>
/// Item da coluna <c>Historico</c>: início, título, artista, duração, tipo, se foi pulado
/// e o texto de detalhe.
/// </summary>
public sealed record HistoryItemVm(string TimeText, string Title, string Artist,
    string DurationText, string Kind, bool Skipped, string ToolTip);
