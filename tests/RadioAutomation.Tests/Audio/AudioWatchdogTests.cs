using NAudio.Wave;
using RadioAutomation.Audio;

namespace RadioAutomation.Tests.Audio;

/// <summary>Runs alone: the hung audio thread holds pool threads (engine tick, watchdog skip) for
/// as long as the test waits.</summary>
[CollectionDefinition(nameof(AudioWatchdogTests), DisableParallelization = true)]
[Collection(nameof(AudioWatchdogTests))]
public class AudioWatchdogTests
{
    [Fact]
    public async Task Watchdog_records_silence_and_a_stuck_player()
    {
        using var rig = new AudioRig();
        rig.Get<AudioWatchdogService>();
        await rig.PlayAsync(rig.Tone(1, 3, 0f, 0f), rig.Tone(2, 3, 0f, 0f));
        await rig.WaitForLogAsync("start 1");

        // An input whose read never returns holds the audio thread, as a hung device would.
        using var release = new ManualResetEventSlim();
        var hung = new HungInput(release);
        rig.Bus.AddInput(hung);
        try
        {
            await AudioRig.WaitForAsync(() => rig.WatchdogEvents.Select(e => e.Kind).Distinct().Count() == 2, seconds: 35);
        }
        finally
        {
            release.Set();
            rig.Bus.RemoveInput(hung);
        }

        Assert.Equal(["player_travado", "silencio_excessivo"], rig.WatchdogEvents.Select(e => e.Kind));
    }

    private sealed class HungInput(ManualResetEventSlim release) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

        public int Read(float[] buffer, int offset, int count)
        {
            release.Wait();
            Array.Clear(buffer, offset, count);
            return count;
        }
    }
}
