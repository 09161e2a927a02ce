/*
 * Builds the studio's real data, audio and scheduler registrations over a temporary folder of its
 * own, which holds the SQLite database and the covers and backups folders. A test can pass
 * configure to add or replace services before the provider is built. It then resolves services
 * with Get, writes WAV files or imports them as tracks, and reads the on-air list. Dispose tears
 * the provider down, clears SQLite connection pools and deletes the folder.
 */
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using RadioAutomation.Audio;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Data;
using RadioAutomation.Scheduler;

namespace RadioAutomation.Tests.Scheduler;

/// <summary>The studio's registrations (Data, Audio, Scheduler) over a temporary folder and database.</summary>
internal sealed class SchedulerHost : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "sched-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Services { get; }

    public SchedulerHost(Action<IServiceCollection>? configure = null)
    {
        Directory.CreateDirectory(Dir);
        var services = new ServiceCollection();
        services.AddRadioAutomationData(Path.Combine(Dir, "radio.db"), Path.Combine(Dir, "covers"), Path.Combine(Dir, "backups"));
        services.AddRadioAutomationAudio();
        services.AddRadioAutomationScheduler();
        // Runs after the standard registrations. A singleton added here, like the relay test's, is
        // the last registration, so it is the one GetRequiredService returns.
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Writes a small 8 kHz mono WAV with a quiet tone under the temp folder.</summary>
    public string Wav(string relativePath, int ms = 1000)
    {
        var path = Path.Combine(Dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1));
        // At 8000 Hz there are 8 samples per millisecond; for example, ms 3000 gives 24000
        // samples, which is three seconds.
        var samples = new float[8 * ms];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = 0.1f * MathF.Sin(2 * MathF.PI * 440 * i / 8000);
        writer.WriteSamples(samples, 0, samples.Length);
        return path;
    }

    public async Task<Track> TrackAsync(string relativePath, int ms = 1000, int? categoryId = null)
        => (await Get<ITrackImportService>().ImportFileAsync(Wav(relativePath, ms), categoryId))!;

    public async Task<IReadOnlyList<PlaylistItem>> OnAirItemsAsync()
    {
        var playlists = Get<IPlaylistRepository>();
        return await playlists.GetItemsAsync((await playlists.GetOrCreateOnAirPlaylistAsync()).Id);
    }

    /// <summary>ListCommandService as the App builds it (no part registers it).</summary>
    public ListCommandService ListCommands() => new(Get<IAudioEngine>(), Get<IPlaylistRepository>(), Get<ITrackRepository>(),
        Get<ITrackImportService>(), Get<ISettingsStore>(), Get<ISeqListService>(), Get<ILineInputService>(),
        Get<SchedulerEngine>(), Path.Combine(Dir, "comandos"))
    { PlayLogs = Get<IPlayLogRepository>() };

    public void Dispose()
    {
        Services.Dispose();
        // Pooled SQLite connections can keep radio.db open, which would block the folder delete
        // below.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // An IOException during cleanup is ignored, so a lingering file handle does not fail a
        // test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
