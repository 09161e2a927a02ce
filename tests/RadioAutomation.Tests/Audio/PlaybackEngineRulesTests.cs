/*
 * Checks the engine's end-of-item rules: list mode at the end of the queue, loop, stop after
 * current, and items marked to play without a mix. Order is read from the rig's log, and the last
 * test also reads the encoder tap.
 */
using RadioAutomation.Core.Enums;

namespace RadioAutomation.Tests.Audio;

public class PlaybackEngineRulesTests
{
    [Theory]
    [InlineData(ListMode.Stop, false)]
    [InlineData(ListMode.Repeat, true)]
    public async Task List_end_stops_or_wraps_by_list_mode(ListMode mode, bool wraps)
    {
        using var rig = new AudioRig();
        rig.Engine.ListMode = mode;
        await rig.PlayAsync(rig.Tone(1, 0.5, 0.5f, 0.5f), rig.Tone(2, 0.5, 0.5f, 0.5f));

        if (wraps)
        {
            await AudioRig.WaitForAsync(() => rig.Log.Count(l => l == "start 1") == 2);
            // In Repeat, the wrap event carries the list's ids and comes between the end of item 2
            // and item 1 starting again.
            Assert.Equal(["start 1", "end 1 ok", "start 2", "end 2 ok", "wrap 1,2", "start 1"], rig.Log);
        }
        else
        {
            await rig.WaitForLogAsync("end 2 ok");
            Assert.Equal(["start 1", "end 1 ok", "start 2", "end 2 ok"], rig.Log);
            Assert.False(rig.Engine.IsPlaying);
        }
    }

    [Fact]
    public async Task Loop_replays_the_current_item()
    {
        using var rig = new AudioRig();
        rig.Engine.ToggleLoop();
        await rig.PlayAsync(rig.Tone(1, 0.5, 0.5f, 0.5f), rig.Tone(2, 0.5, 0.5f, 0.5f));

        await AudioRig.WaitForAsync(() => rig.Log.Count(l => l == "start 1") == 2);
        Assert.DoesNotContain("start 2", rig.Log);
        Assert.True(rig.Engine.IsLoopEnabled);
    }

    [Fact]
    public async Task Stop_after_current_ends_playback_once_the_item_finishes()
    {
        using var rig = new AudioRig();
        await rig.PlayAsync(rig.Tone(1, 0.6, 0.5f, 0.5f), rig.Tone(2, 0.5, 0.5f, 0.5f));
        rig.Engine.ToggleStopAfterCurrent();

        await rig.WaitForLogAsync("end 1 ok");
        // The flag is set after play starts. The extra 300 ms shows that item 2 never starts, and
        // the flag clears itself once it has been used.
        await Task.Delay(300);
        Assert.Equal(["start 1", "end 1 ok"], rig.Log);
        Assert.False(rig.Engine.IsPlaying);
        Assert.False(rig.Engine.IsStopAfterCurrentEnabled);
    }

    [Fact]
    public async Task No_mix_item_plays_to_its_end_without_crossfade()
    {
        using var rig = new AudioRig();
        rig.Engine.ConfigureMixing(crossfadeMs: 400, fadeOutMs: 200, nextFadeMs: 200);
        // The first tone's name below contains the text passed as the second argument.
        rig.Engine.ConfigureNoMix([], ["semmix"]);
        var stopTap = rig.RecordTap();
        // The first tone is left-only and the second right-only. With a 400 ms crossfade, any
        // overlap would show as a frame with both channels above zero.
        await rig.PlayAsync(rig.Tone(1, 0.8, 0.5f, 0f, "abertura_semmix"), rig.Tone(2, 0.5, 0f, 0.5f));

        await rig.WaitForLogAsync("end 2 ok");
        var frames = await stopTap();

        Assert.Contains(frames, f => f.L == 0.5f);
        Assert.Contains(frames, f => f.R == 0.5f);
        Assert.DoesNotContain(frames, f => f.L > 0f && f.R > 0f);
    }
}
