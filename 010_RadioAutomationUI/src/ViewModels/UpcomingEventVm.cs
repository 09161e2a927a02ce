namespace RadioAutomation.UI.ViewModels;

/// <summary>Próximo evento da agenda do dia (card menor da direita).</summary>
public sealed record UpcomingEventVm(string TimeText, string Name, bool Hard);
