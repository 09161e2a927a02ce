using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.Infrastructure;

/// <summary>
/// Planificador ultra-simple: comprueba cada hora y, si no existe ya un backup automático
/// con la fecha de hoy, lanza uno.
/// </summary>
public sealed class DailyBackupScheduler : IDisposable
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    private readonly IBackupService _backupService;
    private readonly Timer _timer;

    public DailyBackupScheduler(IBackupService backupService)
    {
        _backupService = backupService;
        // A zero due time runs the first check right away at startup, then hourly.
        _timer = new Timer(OnTick, null, TimeSpan.Zero, CheckInterval);
    }

    /// <summary>
    /// Fire and forget: the timer does not wait, so a backup taking over an hour could overlap the
    /// next tick.
    /// </summary>
    private void OnTick(object? state) => _ = RunAsync();

    private async Task RunAsync()
    {
        try
        {
            var history = await _backupService.GetHistoryAsync();
            // Takes the first matching entry, so this relies on the history being ordered newest
            // first.
            var lastAuto = history.FirstOrDefault(b => b.Kind == "automatico_diario");
            // Compares against the local calendar date, so a backup made yesterday at 23:59 still
            // triggers one after midnight.
            if (lastAuto == null || lastAuto.CreatedAt.Date < DateTime.Today)
            {
                await _backupService.CreateBackupAsync("automatico_diario");
            }
        }
        catch (Exception)
        {
            // Un fallo de backup no debe tumbar la app.
        }
    }

    public void Dispose() => _timer.Dispose();
}
