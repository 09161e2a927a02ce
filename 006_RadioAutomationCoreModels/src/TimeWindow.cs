namespace RadioAutomation.Core.Models;

/// <summary>Janela de tempo a partir da hora certa.</summary>
public class TimeWindow
{
    /// <summary>
    /// Offsets from the top of the hour.
    /// </summary>
    public TimeSpan From { get; set; }
    public TimeSpan To { get; set; }
}
