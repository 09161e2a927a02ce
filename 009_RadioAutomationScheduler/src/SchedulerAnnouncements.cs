using RadioAutomation.Core.Models;

namespace RadioAutomation.Scheduler;

/// <summary>Expõe, como fonte de conteúdo, os mesmos anúncios automáticos que o Auto-DJ toca,
/// para o Carimbo escolher.</summary>
public sealed class SchedulerAnnouncements : IAnnouncementSource
{
    /// <summary>
    /// Every announcement is resolved by the scheduler, so the sweepers say the same thing as the
    /// Auto-DJ.
    /// </summary>
    private SchedulerEngine _scheduler;

    public SchedulerAnnouncements(SchedulerEngine scheduler) => _scheduler = scheduler;

    public async Task<IReadOnlyList<Track>> TimeAsync(DateTime at) =>
        await _scheduler.ResolveHoraCertaTracksAsync(at);

    public Task<Track> TemperatureAsync() => _scheduler.ResolveTemperatureTrackAsync();
    public Task<Track> HumidityAsync() => _scheduler.ResolveHumidityTrackAsync();
}
