/*
 * Checks what the mixer outputs: a cart summed over the music, the encoder tap's format and
 * samples, and a loudness analysis that ends up stored with the track in the library.
 */
using NAudio.Wave;
using RadioAutomation.Core.Events;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Audio;
using RadioAutomation.Tests.Scheduler;

namespace RadioAutomation.Tests.Audio;

public class MixTests
{
    [Fact]
    public async Task Cart_plays_over_the_music_and_ends_with_its_state_events()
    {
        using var rig = new AudioRig();
        var carts = rig.Get<ICartPlaybackController>();
        var states = new List<CartPlaybackState>();
        // State events may arrive on another thread, hence the lock; only cart 7 is counted.
        carts.CartStateChanged += (_, e) => { if (e.CartId == 7) lock (states) states.Add(e.State); };
        await rig.PlayAsync(rig.Tone(1, 3, 0.25f, 0.25f));
        bool PeakNear(float level) => Math.Abs(rig.Engine.ReadPeakLevels().Left - level) < 0.01f;
        await AudioRig.WaitForAsync(() => PeakNear(0.25f));

        await carts.TriggerAsync(new Cart { Id = 7, Name = "vinheta", Track = rig.Tone(70, 0.6, 0.5f, 0.5f).Track });
        Assert.True(carts.IsPlaying(7));
        // Levels add: the 0.25 music plus the 0.5 cart gives a peak of 0.75.
        await AudioRig.WaitForAsync(() => PeakNear(0.75f));
        await AudioRig.WaitForAsync(() => { lock (states) return states.Count == 2; });

        // The cart reports Playing then Stopped, while the list item keeps playing underneath it.
        Assert.Equal([CartPlaybackState.Playing, CartPlaybackState.Stopped], states);
        Assert.False(carts.IsPlaying(7));
        Assert.True(rig.Engine.IsPlaying);
        Assert.Equal(1, rig.Engine.OnAir!.PlaylistItemId);
    }

    [Fact]
    public async Task Encoder_tap_receives_the_mix_in_the_encoder_format()
    {
        using var rig = new AudioRig();
        var stopTap = rig.RecordTap();
        await rig.PlayAsync(rig.Tone(1, 1, 0.5f, 0.25f));
        await rig.WaitForLogAsync("start 1");
        await Task.Delay(300);
        var frames = await stopTap();

        Assert.Equal(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), rig.Bus.EncoderFormat);
        // More than 4410 frames, a tenth of a second, must carry the tone's exact values, so the
        // tap passes the float samples through unchanged.
        Assert.True(frames.Count(f => f.L == 0.5f && f.R == 0.25f) > 44100 / 10);
    }

    [Fact]
    public async Task A_loudness_measurement_is_stored_with_the_track_in_the_library()
    {
        using var host = new SchedulerHost();
        var track = await host.TrackAsync("tom.wav", 2000);
        var tracks = host.Get<ITrackRepository>();

        host.Get<LoudnessService>().QueueAnalysis([track]);

        var stored = track;
        // Polls up to 100 times at 50 ms, about 5 s, until the stored track has a loudness value.
        // The condition reassigns stored with the reread track each time.
        for (var i = 0; i < 100 && (stored = await tracks.GetByIdAsync(track.Id))!.IntegratedLufs is null; i++)
            await Task.Delay(50);
        Assert.InRange(stored!.IntegratedLufs!.Value, -25, -22);
        Assert.Equal(-20, stored.PeakDb!.Value, 0.1);
    }
}
