namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>Quando a grade recebe a hora certa: nunca, toda hora cheia ou só nas horas marcadas.</summary>
public enum MsHoraCertaMode
{
    Off,
    EveryHour,
    FixedHours,
}
