/*
 * Plays short tones through the full engine and checks log order, the crossfade's gain curve,
 * injected items, missing files, transport commands and ducking. Several tests put each deck on
 * its own channel, so the recorded tap shows the two decks' gains apart.
 */
namespace RadioAutomation.Tests.Audio;

public class PlaybackEngineTests
{
    [Fact]
    public async Task Queue_plays_in_order_with_an_equal_power_crossfade()
    {
        using var rig = new AudioRig();
        rig.Engine.ConfigureMixing(crossfadeMs: 600, fadeOutMs: 200, nextFadeMs: 200);
        // Track 1 only on the left, track 2 only on the right: each channel is one deck's gain.
        var first = rig.Tone(1, 1.5, 0.5f, 0f);
        var second = rig.Tone(2, 1.0, 0f, 0.5f);
        var stopTap = rig.RecordTap();

        await rig.PlayAsync(first, second);
        await rig.WaitForLogAsync("end 2 ok");
        var frames = await stopTap();

        Assert.Equal(["start 1", "end 1 ok", "start 2", "end 2 ok"], rig.Log);
        Assert.False(rig.Engine.IsPlaying);
        // Keeps only the frames where both decks sound; dividing by 0.5 turns each channel into
        // its deck's gain.
        var overlap = frames.Where(f => f.L > 0.01f && f.R > 0.01f).Select(f => (Out: f.L / 0.5f, In: f.R / 0.5f)).ToList();
        // 441 frames is 10 ms at 44.1 kHz.
        Assert.True(overlap.Count > 441, $"overlap of {overlap.Count} frames");
        // Equal power means the squared gains sum to one: about 0.707 each at the midpoint gives
        // 0.5 + 0.5.
        Assert.All(overlap, g => Assert.InRange(g.Out * g.Out + g.In * g.In, 0.99f, 1.01f));
        // The outgoing deck falls and the incoming deck rises across the overlap.
        Assert.True(overlap[0].Out > overlap[^1].Out && overlap[0].In < overlap[^1].In);
    }

    [Fact]
    public async Task Item_shorter_than_the_crossfade_is_heard_whole()
    {
        using var rig = new AudioRig();
        rig.Engine.ConfigureMixing(crossfadeMs: 1000, fadeOutMs: 200, nextFadeMs: 1000);
        var stopTap = rig.RecordTap();
        await rig.PlayAsync(rig.Tone(1, 3, 0.5f, 0f), rig.Tone(2, 1.5, 0.5f, 0f));
        await rig.WaitForLogAsync("start 1");

        // A 0.9 s jingle played at once, alone on the right channel, between two longer items.
        rig.Engine.InjectAfterCurrent([rig.Tone(10, 0.9, 0f, 0.5f)], playNow: true);
        await rig.WaitForLogAsync("start 2");
        var frames = await stopTap();

        // Injected with playNow, the jingle cuts item 1 at once, and item 2 follows the finished
        // injection.
        Assert.Equal(["start 1", "end 1 cut", "start 10", "end 10 ok", "injection done", "start 2"], rig.Log);
        var full = frames.Count(f => f.R > 0.45f);
        // More than 8820 frames, 0.2 s, must be near full level, so the 1000 ms fades do not cover
        // the whole 0.9 s jingle.
        Assert.True(full > 44100 / 5, $"jingle near full level for {full} frames");
    }

    [Fact]
    public async Task Short_item_whose_file_is_gone_leaves_the_crossfade_around_it_whole()
    {
        using var rig = new AudioRig();
        rig.Engine.ConfigureMixing(crossfadeMs: 1000, fadeOutMs: 200, nextFadeMs: 1000);
        var missing = rig.Tone(2, 1, 0.5f, 0.5f);
        File.Delete(missing.Track!.FilePath);
        var stopTap = rig.RecordTap();
        await rig.PlayAsync(rig.Tone(1, 3, 0.5f, 0f), missing, rig.Tone(3, 3, 0f, 0.5f));
        await rig.WaitForLogAsync("start 3");
        // Leaves time for the crossfade from item 1 to item 3 to finish inside the recording.
        await Task.Delay(1200);
        var frames = await stopTap();

        // Item 2's file is deleted, so it gets no start or end entry at all.
        Assert.Equal(["start 1", "end 1 ok", "start 3"], rig.Log);
        var overlap = frames.Count(f => f.L > 0.01f && f.R > 0.01f);
        // Over 22050 frames, half a second, have both decks sounding: the 1000 ms crossfade runs
        // between items 1 and 3 as if item 2 were absent.
        Assert.True(overlap > 44100 / 2, $"overlap of {overlap} frames");
    }

    [Fact]
    public async Task Next_pause_and_stop_act_on_the_item_on_air()
    {
        using var rig = new AudioRig();
        await rig.PlayAsync(rig.Tone(1, 3, 0.5f, 0.5f), rig.Tone(2, 3, 0.5f, 0.5f));
        await rig.WaitForLogAsync("start 1");

        await rig.Engine.NextAsync();
        await rig.WaitForLogAsync("start 2");
        Assert.Contains("end 1 cut", rig.Log);

        await rig.Engine.PauseAsync();
        Assert.False(rig.Engine.IsPlaying);
        // The position is read on pause and again 300 ms later; it must not have moved.
        var pausedAt = rig.Engine.OnAir!.Position;
        await Task.Delay(300);
        Assert.Equal(pausedAt, rig.Engine.OnAir!.Position);

        await rig.Engine.PlayAsync();
        Assert.True(rig.Engine.IsPlaying);
        // Resuming must advance the same item by more than 200 ms.
        await AudioRig.WaitForAsync(() => rig.Engine.OnAir!.Position > pausedAt + TimeSpan.FromMilliseconds(200));

        await rig.Engine.StopAsync();
        Assert.False(rig.Engine.IsPlaying);
        // Stop clears the item on air and logs item 2 as cut.
        Assert.Null(rig.Engine.OnAir);
        Assert.Equal(["start 1", "end 1 cut", "start 2", "end 2 cut"], rig.Log);
    }

    [Fact]
    public async Task Injected_block_plays_after_the_current_item_then_the_list_resumes()
    {
        using var rig = new AudioRig();
        await rig.PlayAsync(rig.Tone(1, 0.8, 0.5f, 0.5f), rig.Tone(2, 0.6, 0.5f, 0.5f));
        await rig.WaitForLogAsync("start 1");

        rig.Engine.InjectAfterCurrent([rig.Tone(10, 0.6, 0.5f, 0.5f)], playNow: false);
        await rig.WaitForLogAsync("end 2 ok");

        // With playNow false, the block waits for item 1 to end normally. The injection done entry
        // comes before the list resumes at item 2.
        Assert.Equal(["start 1", "end 1 ok", "start 10", "end 10 ok", "injection done", "start 2", "end 2 ok"], rig.Log);
    }

    [Fact]
    public async Task Duck_lowers_the_music_on_the_meters_and_release_restores_it()
    {
        using var rig = new AudioRig();
        await rig.PlayAsync(rig.Tone(1, 3, 0.5f, 0.5f));
        bool RmsNear(float level) => Math.Abs(rig.Engine.ReadRmsLevels().Left - level) < 0.01f;
        await AudioRig.WaitForAsync(() => RmsNear(0.5f));

        rig.Engine.RequestDuck(0.2f, fadeToMs: 100, releaseMs: 100);
        Assert.True(rig.Engine.IsDucked);
        // A constant 0.5 tone has an RMS of 0.5; ducked to 0.2, it reads 0.5 × 0.2 = 0.1.
        await AudioRig.WaitForAsync(() => RmsNear(0.1f));

        rig.Engine.ReleaseDuck();
        Assert.False(rig.Engine.IsDucked);
        await AudioRig.WaitForAsync(() => RmsNear(0.5f));
    }
}
