/*
 * Builds the audio services in their own container, with watchdog events kept in memory, and gives
 * tests a way to make constant-level WAV tones, queue them, poll for engine events and record the
 * encoder tap. Engine events become short strings in Log (start, end ok or cut, wrap with the ids,
 * injection done), which tests compare in order. Tone files live in a fresh temporary folder that
 * Dispose removes after the container is disposed.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using RadioAutomation.Audio;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Tests.Audio;

/// <summary>The audio part as AddRadioAutomationAudio registers it, on WAV tones made per test.</summary>
internal sealed class AudioRig : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ra-audio-").FullName;
    private readonly ServiceProvider _services;

    public AudioRig()
    {
        var services = new ServiceCollection().AddRadioAutomationAudio();
        // Added after the audio registrations, so this instance is the one GetRequiredService
        // returns. Property initializers have already run, so WatchdogEvents exists when it is
        // passed here.
        services.AddSingleton<IWatchdogEventRepository>(new MemoryWatchdogRepository(WatchdogEvents));
        _services = services.BuildServiceProvider();
        Engine = Get<IAudioEngine>();
        Bus = Get<MasterBus>();
        // Short fades keep the tests quick; tests that depend on timing set their own values.
        Engine.ConfigureMixing(crossfadeMs: 200, fadeOutMs: 200, nextFadeMs: 200);
        Engine.ConfigureStopFade(100);
        Engine.ConfigurePauseFade(100);
        // Handlers run on engine threads, so Log is a concurrent queue that tests can read while
        // the engine writes.
        Engine.TrackStarted += (_, e) => Log.Enqueue($"start {e.Item.PlaylistItemId}");
        Engine.TrackEnded += (_, e) => Log.Enqueue($"end {e.PlaylistItemId} {(e.CompletedNormally ? "ok" : "cut")}");
        Engine.ListWrapped += (_, e) => Log.Enqueue($"wrap {string.Join(",", e.OrderedItemIds)}");
        Engine.InjectionFinished += (_, _) => Log.Enqueue("injection done");
    }

    public IAudioEngine Engine { get; }

    public MasterBus Bus { get; }

    public ConcurrentQueue<string> Log { get; } = new();

    public ConcurrentQueue<WatchdogEvent> WatchdogEvents { get; } = new();

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>A list item whose track is a constant level per channel.</summary>
    public PlaylistItem Tone(int id, double seconds, float left, float right, string? name = null)
    {
        name ??= $"tone{id}";
        var path = Path.Combine(_dir, name + ".wav");
        // Interleaved stereo floats at 44.1 kHz: 1.5 seconds gives 66150 frames, 132300 values and
        // a DurationMs of 1500.
        var samples = new float[(int)(seconds * 44100) * 2];
        for (var i = 0; i < samples.Length; i += 2)
        {
            samples[i] = left;
            samples[i + 1] = right;
        }
        // Disposing the writer finishes the file before the engine opens it. A repeated name
        // overwrites the earlier tone.
        using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)))
            writer.WriteSamples(samples, 0, samples.Length);
        var track = new Track { Id = id, FilePath = path, Title = name, DurationMs = (int)(seconds * 1000) };
        // Item and track share the given id, which is also the id the log entries show.
        return new PlaylistItem { Id = id, TrackId = id, Track = track };
    }

    public Task PlayAsync(params PlaylistItem[] items)
    {
        Engine.SetQueue(items);
        return Engine.PlayAsync();
    }

    /// <summary>Waits without holding a pool thread: the engine's tick runs on the pool.</summary>
    public static async Task WaitForAsync(Func<bool> condition, double seconds = 6)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so a condition that is already true
        // returns at once. After that it polls every 20 ms.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    public Task WaitForLogAsync(string entry, double seconds = 6) => WaitForAsync(() => Log.Contains(entry), seconds);

    /// <summary>Everything the encoder tap delivers until the returned function is called; it
    /// detaches the tap and gives the stereo frames.</summary>
    public Func<Task<List<(float L, float R)>>> RecordTap()
    {
        // Capture starts as soon as the tap is attached. Until the returned function awaits it,
        // only the pump touches blocks.
        var reader = Bus.AttachEncoderTap();
        var blocks = new List<byte[]>();
        var pump = Task.Run(async () =>
        {
            await foreach (var block in reader.ReadAllAsync())
                blocks.Add(block);
        });
        return async () =>
        {
            Bus.DetachEncoderTap();
            // The pump ends once the reader's stream ends after detaching, and only then is blocks
            // read here. Each frame is 8 bytes, left float then right, so a 4096-byte block gives
            // 512 frames.
            await pump;
            var frames = new List<(float, float)>();
            foreach (var block in blocks)
            {
                Assert.Equal(0, block.Length % 8);
                for (var i = 0; i < block.Length; i += 8)
                    frames.Add((BitConverter.ToSingle(block, i), BitConverter.ToSingle(block, i + 4)));
            }
            return frames;
        };
    }

    public void Dispose()
    {
        // Services go first, since the engine reads the tone files from this folder.
        _services.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private sealed class MemoryWatchdogRepository(ConcurrentQueue<WatchdogEvent> events) : IWatchdogEventRepository
    {
        public Task AddAsync(WatchdogEvent ev)
        {
            events.Enqueue(ev);
            return Task.CompletedTask;
        }
    }
}
