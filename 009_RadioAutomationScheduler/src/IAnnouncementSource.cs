using RadioAutomation.Core.Models;

namespace RadioAutomation.Scheduler;

/// <summary>
/// Fournit les jingle channels "spéciaux" (time / temp / humidity).
/// </summary>
public interface IAnnouncementSource
{
    /// <summary>
    /// Returns a list rather than one track, so a time announcement may be built from several clips
    /// played in order.
    /// </summary>
    Task<IReadOnlyList<Track>> TimeAsync(DateTime at);
    Task<Track> TemperatureAsync();
    Task<Track> HumidityAsync();
}
