/*
 * Test host that gives each test its own media-scheduler database in a fresh temporary folder,
 * exposes its services, and creates folders and silent WAV files inside that folder; Dispose tears
 * it all down.
 */
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Data;

namespace RadioAutomation.Tests.MidiaScheduler;

/// <summary>AddMidiaSchedulerData over a new database file in a temporary folder.</summary>
internal sealed class MsHost : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "ms-" + Guid.NewGuid().ToString("N"));
    public string DatabasePath => Path.Combine(Dir, "midia-scheduler.db");
    public ServiceProvider Services { get; }

    public MsHost()
    {
        Directory.CreateDirectory(Dir);
        Services = new ServiceCollection().AddMidiaSchedulerData(DatabasePath).BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// CreateDirectory returns the existing folder when it is already there, so repeated calls with
    /// one name are harmless.
    /// </summary>
    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Dir, name)).FullName;

    /// <summary>Writes a 16-bit mono 8 kHz PCM WAV of silence.</summary>
    public string Wav(string folder, string name, int ms) => Data.DataHost.WriteWav(Path.Combine(Folder(folder), name), ms);

    public void Dispose()
    {
        Services.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A delete that still fails with IOException is ignored, leaving the folder behind instead
        // of failing the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
