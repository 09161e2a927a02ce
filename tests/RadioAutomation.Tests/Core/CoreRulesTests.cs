/*
 * Tests the core rules with xUnit by feeding hand-built inputs to helpers and small stateful
 * detectors and asserting the exact output. The stateful objects are the DTMF detector, the
 * end-of-song detector and the silence gate. Each is driven by calls in time order, so every
 * assertion depends on the state the earlier calls left behind. Timestamps and sample buffers are
 * passed in as arguments, which keeps the timing cases repeatable.
 */
using RadioAutomation.Core;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Tests.Core;

public class CoreRulesTests
{
    [Fact]
    public void DtmfDetector_FindsTheDigitsOfGeneratedTones()
    {
        const int rate = 8000;
        var detector = new DtmfDetector(rate);
        var heard = new List<char>();
        foreach (var digit in "15#D*0")
        {
            // Detected digits arrive through the callback, so heard collects them in detection
            // order.
            detector.Process(DtmfDetector.GenerateTone(digit, rate, 120), heard.Add);
            // At 8000 samples per second, rate / 10 zero samples is 100 ms of silence, which ends
            // the press so the next tone counts as new.
            detector.Process(new float[rate / 10], heard.Add);
        }
        // Same digit twice, with a silent gap between the presses, counts twice.
        detector.Process(DtmfDetector.GenerateTone('7', rate, 120), heard.Add);
        detector.Process(new float[rate / 10], heard.Add);
        detector.Process(DtmfDetector.GenerateTone('7', rate, 120), heard.Add);

        Assert.Equal("15#D*077", new string(heard.ToArray()));

        // A held tone that drops out for one 25 ms block is still one press.
        var held = new DtmfDetector(rate);
        var once = new List<char>();
        held.Process(DtmfDetector.GenerateTone('9', rate, 100), once.Add);
        // rate / 40 is 200 samples, or 25 ms at this rate, which is exactly the one-block dropout
        // the assertion below must tolerate.
        held.Process(new float[rate / 40], once.Add);
        held.Process(DtmfDetector.GenerateTone('9', rate, 100), once.Add);
        Assert.Equal("9", new string(once.ToArray()));
    }

    [Fact]
    public void SchedulerCommandPayload_RoundTripsCommandsAndTheirArguments()
    {
        // Build followed by Parse must give back the same command and number pair.
        Assert.Equal((SchedulerCommand.Satellite, 30), SchedulerCommandPayload.Parse(SchedulerCommandPayload.Build(SchedulerCommand.Satellite, 30)));

        // The API's PlayRandom is the engine's SeqList (the Portuguese BlocoDaPasta): folder and count survive.
        var block = SchedulerCommandPayload.BuildFolder(SchedulerCommand.PlayRandom, @"C:\Midia\Comerciais", 7);
        Assert.Equal(SchedulerCommand.SeqList, SchedulerCommandPayload.Parse(block).Command);
        Assert.Equal((@"C:\Midia\Comerciais", 7), SchedulerCommandPayload.ParseFolder(block));

        Assert.Equal(@"D:\listas\manha.m3u", SchedulerCommandPayload.ParseLoadListPath(SchedulerCommandPayload.BuildLoadList(@"D:\listas\manha.m3u")));
        // ParseRadio reads the name and address back, while Parse on the same string still yields
        // PlayRadio with 15.
        var radio = SchedulerCommandPayload.BuildRadio("Rádio X", "http://127.0.0.1:8000/live", 15);
        Assert.Equal(("Rádio X", "http://127.0.0.1:8000/live"), SchedulerCommandPayload.ParseRadio(radio));
        Assert.Equal((SchedulerCommand.PlayRadio, 15), SchedulerCommandPayload.Parse(radio));

        // Malformed JSON does not throw; Parse falls back to HoraCerta with 0.
        Assert.Equal((SchedulerCommand.HoraCerta, 0), SchedulerCommandPayload.Parse("{not json"));
    }

    [Fact]
    public void ListCommandPayload_RoundTripsAListLine()
    {
        var command = new ListCommand(ListCommandKind.Bucket, 0, null, "Pop", null, 12, true, true);
        var line = "#MRS-CMD:" + ListCommandPayload.Build(command);

        // The prefix is cut off first, so Parse only ever sees the payload that Build produced.
        var parsed = ListCommandPayload.Parse(line["#MRS-CMD:".Length..]);

        Assert.Equal(command, parsed);
        // The command was built with Bucket, yet it equals the parsed result and its kind reads as
        // PlayCategory.
        Assert.Equal(ListCommandKind.PlayCategory, parsed!.Kind);
        Assert.True(ListCommandPayload.IsOnceLine(parsed));
        // RandomFolder comes back as PlayFolder and keeps the same path.
        Assert.Equal(new ListCommand(ListCommandKind.PlayFolder, Path: @"C:\Midia\Vinhetas"),
            ListCommandPayload.Parse(ListCommandPayload.Build(new ListCommand(ListCommandKind.RandomFolder, Path: @"C:\Midia\Vinhetas"))));
        // An unknown kind name and plain non-JSON text both give null rather than an exception.
        Assert.Null(ListCommandPayload.Parse("{\"kind\":\"NoSuchCommand\"}"));
        Assert.Null(ListCommandPayload.Parse("not a command"));
    }

    [Theory]
    [InlineData(ListCommandKind.TimeAnnouncement, true)]
    [InlineData(ListCommandKind.Temperature, true)]
    [InlineData(ListCommandKind.Path, true)]
    [InlineData(ListCommandKind.Rotation, true)]
    [InlineData(ListCommandKind.Pause, false)]
    [InlineData(ListCommandKind.WebRadio, false)]
    public void ListCommandPayload_OnlyTrackCommandsExpandToTracks(ListCommandKind kind, bool expands) =>
        Assert.Equal(expands, ListCommandPayload.ExpandsToTracks(kind));

    [Fact]
    public void Campaign_RunsOnlyOnItsWeekdays_AndSpotShowsItsValidity()
    {
        // Bits are indexed by the DayOfWeek value with Sunday as 0, so Monday is 2, Saturday is 64
        // and the mask is 66.
        var campaign = new Campaign { WeekdaysMask = (1 << (int)DayOfWeek.Monday) | (1 << (int)DayOfWeek.Saturday) };
        Assert.True(campaign.RunsOn(DayOfWeek.Monday));
        Assert.True(campaign.RunsOn(DayOfWeek.Saturday));
        Assert.False(campaign.RunsOn(DayOfWeek.Sunday));
        // A Campaign with no mask set still runs, shown here for Wednesday.
        Assert.True(new Campaign().RunsOn(DayOfWeek.Wednesday));

        // The text is empty with no bounds, a day/month range with both bounds, and a one-sided
        // phrase when only one bound is set.
        Assert.Equal(string.Empty, new CommercialSpot().VigenciaText);
        Assert.Equal("01/03 – 31/03", new CommercialSpot { ValidFrom = new DateTime(2026, 3, 1), ValidUntil = new DateTime(2026, 3, 31) }.VigenciaText);
        Assert.Equal("a partir 05/04", new CommercialSpot { ValidFrom = new DateTime(2026, 4, 5) }.VigenciaText);
        Assert.Equal("até 10/05", new CommercialSpot { ValidUntil = new DateTime(2026, 5, 10) }.VigenciaText);
    }

    [Fact]
    public void EventInjection_PutsTheEventAfterTheAnchorAndDropsItsDuplicates()
    {
        // These local helpers build items from ids and read the ids back, so results compare as
        // plain int arrays.
        static List<PlaylistItem> Items(params int[] ids) => ids.Select(id => new PlaylistItem { Id = id }).ToList();
        static int[] Ids(IEnumerable<PlaylistItem> items) => items.Select(i => i.Id).ToArray();

        // The event 9, 4 goes in after anchor 2, giving 1, 2, 9, 4; the list's own 4 is then
        // dropped as a duplicate, so 3 follows.
        Assert.Equal([1, 2, 9, 4, 3], Ids(EventInjection.Compose(Items(1, 2, 3, 4), Items(9, 4), anchorId: 2, fallbackIndex: 0)));
        // Unknown anchor: after the fallback index; -1 puts the event first.
        Assert.Equal([1, 9, 2], Ids(EventInjection.Compose(Items(1, 2), Items(9), anchorId: 77, fallbackIndex: 0)));
        Assert.Equal([9, 1, 2], Ids(EventInjection.Compose(Items(1, 2), Items(9), anchorId: null, fallbackIndex: -1)));
    }

    [Theory]
    [InlineData("%ARTI - %TITL", "Artista", "Canção", "Artista - Canção")]
    [InlineData("%ARTI - %TITL", null, "Canção", "Canção")]
    [InlineData("%titl (%YEAR) %GNRE/%ALBM%CMNT", "A", "Canção", "Canção (1999) Rock/Disco")]
    [InlineData("", "Artista", "Canção", "Artista - Canção")]
    public void TagFormatter_ExpandsMacros(string format, string? artist, string title, string expected) =>
        Assert.Equal(expected, TagFormatter.Apply(format, new Track { Artist = artist, Title = title, Year = 1999, Genre = "Rock", Album = "Disco" }));

    [Fact]
    public void PasswordProtection_AcceptsTheRightPasswordOnly()
    {
        // Create returns the stored form that Verify later checks the typed password against.
        var stored = PasswordProtection.Create("segredo1");
        Assert.True(PasswordProtection.Verify("segredo1", stored));
        Assert.False(PasswordProtection.Verify("segredo2", stored));
        // An empty stored value accepts any password.
        Assert.True(PasswordProtection.Verify("qualquer", string.Empty));
        // A stored value that Create did not produce is rejected even for the right password.
        Assert.False(PasswordProtection.Verify("segredo1", "v2:abc:def"));
    }

    [Fact]
    public void ProgramMacros_ExpandsTheThreeTokens() =>
        Assert.Equal(@"play C:\a.mp3 --log D:\logs --file D:\logs\hoje.txt",
            ProgramMacros.Expand("play $(nextfile) --log $(LogDir) --file $(LOGFILE)", @"C:\a.mp3", @"D:\logs", @"D:\logs\hoje.txt"));

    /// <summary>
    /// The number after "~" is read as seconds, with a dot or a comma as the decimal mark, and
    /// turned into ms; 45 is capped to 30000, and a name without the suffix gives null.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Midia\bloco1~6.3.mp3", 6300)]
    [InlineData("vinheta~4,7.wav", 4700)]
    [InlineData("longa~45.mp3", 30000)]
    [InlineData("sem_sobreposicao.mp3", null)]
    public void TrackNaming_ReadsTheOverlapSuffix(string path, int? expectedMs) =>
        Assert.Equal(expectedMs, TrackNaming.OverlapMs(path));

    [Fact]
    public void EndOfSongDetector_StartsTheNextSongAfterHalfASecondOfQuietInTheWindow()
    {
        var detector = new EndOfSongDetector();
        var t0 = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        // Quiet begins at +100 ms; at +400 only 300 ms of it has passed, so the call at +600, with
        // 500 ms quiet, is the first that fires.
        Assert.False(detector.ShouldStartNext(0.5f, 4000, 5000, 1000, t0));               // loud
        Assert.False(detector.ShouldStartNext(0.001f, 3900, 5000, 1000, t0.AddMilliseconds(100)));
        Assert.False(detector.ShouldStartNext(0.001f, 3600, 5000, 1000, t0.AddMilliseconds(400)));
        Assert.True(detector.ShouldStartNext(0.001f, 3400, 5000, 1000, t0.AddMilliseconds(600)));
        // Outside the window (past the mix point) it never fires.
        Assert.False(detector.ShouldStartNext(0.001f, 900, 5000, 1000, t0.AddMilliseconds(3200)));
    }

    [Fact]
    public void SilenceGate_ReportsSilenceOnlyAfterTheWholeQuietTail()
    {
        var gate = new SilenceGate();
        var t0 = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        // Quiet counts from this first call: 4.9 s is short of the 5 s limit and 5 s reaches it;
        // the loud level at 6 s resets the count, so 7 s is only 1 s of quiet.
        Assert.False(gate.Update(0.001f, t0, 5));
        Assert.False(gate.Update(0.001f, t0.AddSeconds(4.9), 5));
        Assert.True(gate.Update(0.001f, t0.AddSeconds(5), 5));
        Assert.False(gate.Update(0.2f, t0.AddSeconds(6), 5));                             // sound restarts the count
        Assert.False(gate.Update(0.001f, t0.AddSeconds(7), 5));
    }
}
