/*
 * Gives each test a fresh data layer: a new temporary folder holds the database, covers and
 * backups paths, with optional extra registrations layered over them. WriteWav makes small silent
 * WAV files for import tests.
 */
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Data;

namespace RadioAutomation.Tests.Data;

/// <summary>AddRadioAutomationData over a new database file in a temporary folder.</summary>
internal sealed class DataHost : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "data-" + Guid.NewGuid().ToString("N"));
    public ServiceProvider Services { get; }

    /// <param name="parts">Registrations of the parts layered over the data part.</param>
    public DataHost(Func<IServiceCollection, IServiceCollection>? parts = null)
    {
        Directory.CreateDirectory(Dir);
        var services = new ServiceCollection()
            .AddRadioAutomationData(Path.Combine(Dir, "radio.db"), Path.Combine(Dir, "covers"), Path.Combine(Dir, "backups"));
        // Without parts, only the data registrations are built.
        Services = (parts?.Invoke(services) ?? services).BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Writes a 16-bit mono 8 kHz PCM WAV of silence.</summary>
    public string Wav(string name, int ms = 500) => WriteWav(Path.Combine(Dir, name), ms);

    public static string WriteWav(string path, int ms)
    {
        const int rate = 8000;
        // Samples times 2 bytes: 500 ms gives 8000 × 500 / 1000 × 2 = 8000 bytes, and a RIFF size
        // of 8036.
        var dataBytes = rate * ms / 1000 * 2;
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + dataBytes); w.Write("WAVE"u8);
        // The fmt chunk is 16 bytes: format 1 (PCM), one channel, then the rate, a byte rate of
        // rate × 2, a block align of 2 and 16 bits.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(dataBytes); w.Write(new byte[dataBytes]);
        return path;
    }

    public void Dispose()
    {
        Services.Dispose();
        // Pooled SQLite connections can keep the database file open, so clearing them lets the
        // folder be deleted. Any IOException left over is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
