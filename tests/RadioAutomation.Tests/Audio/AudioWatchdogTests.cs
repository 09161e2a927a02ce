/*
 * Holds the mixer's audio thread with an input whose Read waits on an event. It then checks that
 * the watchdog records events, and that the on-air state stays readable while a skip is stuck
 * behind the held thread. Each test releases the event and removes the input in a finally block,
 * so a failed assert does not leave the thread held.
 */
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
        // Resolving the watchdog makes the container construct it; nothing else here asks for it.
        rig.Get<AudioWatchdogService>();
        await rig.PlayAsync(rig.Tone(1, 3, 0f, 0f), rig.Tone(2, 3, 0f, 0f));
        await rig.WaitForLogAsync("start 1");

        // An input whose read never returns holds the audio thread, as a hung device would.
        using var release = new ManualResetEventSlim();
        var hung = new HungInput(release);
        rig.Bus.AddInput(hung);
        try
        {
            // Waits until two distinct kinds have been recorded, allowing up to 35 s.
            await AudioRig.WaitForAsync(() => rig.WatchdogEvents.Select(e => e.Kind).Distinct().Count() == 2, seconds: 35);
        }
        finally
        {
            // The release comes first, so the Read the audio thread is stuck in returns before the
            // input is removed.
            release.Set();
            rig.Bus.RemoveInput(hung);
        }

        // The recorded sequence must be exactly these two events in this order, so neither kind
        // may repeat.
        Assert.Equal(["player_travado", "silencio_excessivo"], rig.WatchdogEvents.Select(e => e.Kind));
    }

    [Fact]
    public async Task Skip_behind_a_hung_input_leaves_the_engine_readable()
    {
        using var rig = new AudioRig();
        await rig.PlayAsync(rig.Tone(1, 3, 0f, 0f), rig.Tone(2, 3, 0f, 0f));
        await rig.WaitForLogAsync("start 1");

        using var release = new ManualResetEventSlim();
        var hung = new HungInput(release);
        rig.Bus.AddInput(hung);
        try
        {
            // The watchdog's recovery, while the audio thread is held inside the mixer.
            Assert.True(hung.Entered.Wait(1000));
            // Dedicated threads are used, not pool threads, since the held audio thread ties up
            // pool threads. StartNew's task ends when NextAsync returns its own task, so the false
            // wait means the call itself is still blocked after 300 ms.
            var skip = Task.Factory.StartNew(() => rig.Engine.NextAsync(), TaskCreationOptions.LongRunning);
            Assert.False(skip.Wait(300));
            var read = Task.Factory.StartNew(() => (rig.Engine.OnAir, rig.Engine.Next), TaskCreationOptions.LongRunning);
            Assert.True(read.Wait(1000), "on-air and next not readable within 1 s");
            // Item 2 is already on air even though the skip call has not returned.
            Assert.Equal(2, read.Result.OnAir!.PlaylistItemId);
        }
        finally
        {
            release.Set();
            rig.Bus.RemoveInput(hung);
        }
    }

    private sealed class HungInput(ManualResetEventSlim release) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);

        public ManualResetEventSlim Entered { get; } = new();

        public int Read(float[] buffer, int offset, int count)
        {
            // Entered tells the test that the audio thread is inside Read. After release, the
            // buffer is zero-filled and the full count is returned, so the input reads as silence.
            Entered.Set();
            release.Wait();
            Array.Clear(buffer, offset, count);
            return count;
        }
    }
}
