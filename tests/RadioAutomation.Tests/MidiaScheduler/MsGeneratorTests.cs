/*
 * Drives MsGenerator over a single day's window starting at 10:00 with a synthetic inventory and
 * checks the grade it builds. It covers how the music pool cycles without repeats and carries its
 * cycle into the next run, and artist separation by songs and by minutes, including earlier
 * history. It also covers event placement within tolerance, program events split into blocks with
 * breaks, warnings for empty pools or unfilled time, and time checks per mode. The helpers fix the
 * day, the start minute and a one-step template, so each test varies only what it examines. A seed
 * keeps each run repeatable.
 */
using RadioAutomation.Core.Models.MidiaScheduler;
using RadioAutomation.Core.Services.MidiaScheduler;

namespace RadioAutomation.Tests.MidiaScheduler;

public class MsGeneratorTests
{
    private static readonly DateOnly Day = new(2026, 3, 2);

    private static DateTime At(int hour, int minute) => Day.ToDateTime(new TimeOnly(hour, minute));

    /// <summary>
    /// Each item gets a path under /acervo and a length in whole minutes, 3 by default, or 180,000
    /// ms. With that length and no events, an N-minute window holds N/3 songs, which the counts in
    /// these tests rely on.
    /// </summary>
    private static MsInventoryItem Audio(string name, MsSourceKind kind, string? artist = null, int minutes = 3) => new()
    {
        FilePath = $"/acervo/{name}.mp3", Kind = kind, Artist = artist, Title = name, DurationMs = minutes * 60_000,
    };

    /// <summary>
    /// Builds artists × each music items named a{artist}-{n} with artist "Artista {artist}";
    /// Songs(5, 1) gives a0-1 through a4-1, one song per artist.
    /// </summary>
    private static List<MsInventoryItem> Songs(int artists, int each) =>
        [.. from a in Enumerable.Range(0, artists) from n in Enumerable.Range(1, each) select Audio($"a{a}-{n}", MsSourceKind.Music, $"Artista {a}")];

    /// <summary>10:00 to <paramref name="endMinute"/>, one template of the given steps, no separation unless asked.</summary>
    private static MsGenerationResult Generate(List<MsInventoryItem> songs, int endMinute = 660, MsSettings? settings = null,
        MsEventContext? events = null, List<MsCycleState>? cycles = null, List<MsMusicHistoryEntry>? history = null,
        MsBlockStep[]? steps = null, int seed = 5)
    {
        // The default switches artist separation off. The day window is then written onto
        // whichever settings object is used, including one passed in, so every run starts at
        // minute 600 (10:00) and ends at endMinute, 660 (11:00) unless given.
        settings ??= new MsSettings { ArtistSeparationSongs = 0, ArtistSeparationMinutes = 0 };
        settings.DailyStartMinute = 600;
        settings.DailyEndMinute = endMinute;
        var pools = new MsPools();
        pools.General[MsSourceKind.Music] = songs;
        // Unless other steps are passed, the single default template plays four songs per block.
        var template = new MsBlockTemplate { Id = 1, Name = "Geral", IsDefault = true, Steps = [.. steps ?? [new MsBlockStep(MsStepKind.Musica, 4)]] };
        return new MsGenerator().Generate(new MsGenerationRequest { FirstDay = Day, Seed = seed }, settings, [template], pools,
            cycles ?? [], history ?? [], events ?? MsEventContext.Empty);
    }

    /// <summary>
    /// Only music entries are kept, so events, time checks and other steps do not shift the counts
    /// and orders compared below; Single() requires the one-day request to give exactly one grade.
    /// </summary>
    private static List<string> Played(MsGenerationResult result) =>
        [.. result.Grades.Single().Items.Where(i => i.Kind == MsGradeEntryKind.Musica).Select(i => i.FilePath)];

    [Fact]
    public void PoolDoesNotRepeatUntilItsCycleIsUsedUpAndTheCycleCarriesOver()
    {
        var songs = Songs(5, 1);

        var full = Generate(songs, endMinute: 645);
        var played = Played(full);

        // 10:00 to 10:45 is 45 minutes of 3-minute songs, so 15 songs. That is three full passes
        // over the five-song pool, each pass made of five distinct songs, and the cycle counter
        // ends at 3. Generating again with the same seed must reproduce the same list.
        Assert.Equal(15, played.Count);
        Assert.All(played.Chunk(5), cycle => Assert.Equal(5, cycle.Distinct().Count()));
        Assert.Equal(3, Assert.Single(full.Cycles).CycleNumber);
        Assert.Equal(played, Played(Generate(songs, endMinute: 645)));

        // Two songs today: tomorrow's first three are the three the cycle still owes.
        var partial = Generate(songs, endMinute: 606);
        // The 6-minute window fits two songs and the 9-minute one three. The different seed shows
        // that the carried cycle, not the random order, decides which songs come out, and Order()
        // compares them without regard to sequence.
        var next = Generate(songs, endMinute: 609, cycles: partial.Cycles, seed: 9);
        Assert.Equal(partial.Cycles.Single().Remaining.Order(), Played(next).Order());
    }

    [Fact]
    public void ArtistsKeepTheirDistanceInSongsAndInMinutesCountingTheHistory()
    {
        var bySongs = Played(Generate(Songs(3, 3), settings: new MsSettings { ArtistSeparationSongs = 2, ArtistSeparationMinutes = 0 }));
        // Recovers the artist tag from the path, e.g. /acervo/a1-2.mp3 → a1-2.mp3 → a1.
        string Artist(string path) => path.Split('/')[^1].Split('-')[0];
        // With ArtistSeparationSongs = 2, no song may share an artist with either of the two songs
        // before it; three artists with three songs each make that reachable.
        for (var i = 2; i < bySongs.Count; i++)
            Assert.DoesNotContain(Artist(bySongs[i]), new[] { Artist(bySongs[i - 1]), Artist(bySongs[i - 2]) });

        // Twelve artists with one song each leave enough choice to keep a 30-minute gap. The
        // history entry played at 9:55 under a lower-case artist name, so the first Artista 0 song
        // may not start before 10:25; this also requires history artists to match regardless of
        // case.
        var byMinutes = Generate(Songs(12, 1), settings: new MsSettings { ArtistSeparationSongs = 0, ArtistSeparationMinutes = 30 },
            history: [new MsMusicHistoryEntry("/ontem.mp3", "artista 0", At(9, 55))]);
        var first = byMinutes.Grades.Single().Items.First(i => i.Artist == "Artista 0");
        Assert.True(first.Start >= At(10, 25), $"Artista 0 came back at {first.Start:HH:mm}");
    }

    [Fact]
    public void EventsGoInAtTheirTimeWithinTheTolerance()
    {
        // Both audios are one-minute Entry items, reachable only through the event context's file
        // map and not through the music pool.
        var fixedAudio = Audio("vinheta", MsSourceKind.Entry, minutes: 1);
        var waitAudio = Audio("aviso", MsSourceKind.Entry, minutes: 1);
        var events = new MsEventContext();
        events.Files[fixedAudio.FilePath] = fixedAudio;
        events.Files[waitAudio.FilePath] = waitAudio;
        // Minutes 610, 630 and 700 are 10:10, 10:30 and 11:40.
        events.Events.Add(Event(1, fixedAudio.FilePath, 610, MsEntryTiming.Absolute));
        events.Events.Add(Event(2, waitAudio.FilePath, 630, MsEntryTiming.WaitForBoundary));
        events.Events.Add(Event(3, waitAudio.FilePath, 700, MsEntryTiming.WaitForBoundary));

        // The absolute event 1 must land exactly at 10:10. A 5-minute tolerance lets the
        // boundary-waiting event 2 start anywhere from 10:25 to 10:35. All items must stay in
        // start-time order.
        var result = Generate(Songs(4, 4), settings: new MsSettings { EventToleranceMinutes = 5, ArtistSeparationSongs = 0 }, events: events);

        var items = result.Grades.Single().Items;
        var atFixed = Assert.Single(items, i => i.Reference == "evento:1");
        Assert.Equal((At(10, 10), MsEntryTiming.Absolute), (atFixed.Start, atFixed.Timing));
        var atWait = Assert.Single(items, i => i.Reference == "evento:2");
        Assert.InRange(atWait.Start, At(10, 25), At(10, 35));
        Assert.Equal(items.Select(i => i.Start).Order(), items.Select(i => i.Start));
        // 11:40 is past the 10:00–11:00 window.
        Assert.DoesNotContain(items, i => i.Reference == "evento:3");
        // The event that was left out is named, in quotes, in a warning.
        Assert.Contains(result.Warnings, w => w.Contains("\"evento 3\"") && w.Contains("fora do horário"));
    }

    /// <summary>
    /// Builds one-time Entrada events on the test day; their grade items are identified by
    /// Reference evento:{id}.
    /// </summary>
    private static MsEvent Event(int id, string file, int minute, MsEntryTiming timing) => new()
    {
        Id = id, Name = $"evento {id}", Kind = MsEventKind.Entrada, FilePath = file, StartDate = Day, StartMinute = minute,
        Recurrence = MsRecurrence.UmaVez, Timing = timing,
    };

    [Fact]
    public void ProgramEventPlaysItsBlocksWithBreaksBetweenThem()
    {
        // Six one-minute files fill the program's slots, and the /spots folder holds the single
        // commercial used in breaks.
        var files = new[] { "abertura", "bloco1", "bloco2", "saida", "volta", "encerramento" }.Select(n => Audio(n, MsSourceKind.Entry, minutes: 1)).ToList();
        var spot = Audio("spot", MsSourceKind.Entry, minutes: 1);
        var events = new MsEventContext();
        files.ForEach(f => events.Files[f.FilePath] = f);
        events.Folders["/spots"] = [spot];
        // The Bloco slots are listed position 2 first, so the expected order shows that blocks are
        // sorted by Position. BreakCommercials = 1 and BreakHoraCerta = true put one spot and one
        // time check in the break between the blocks. The SaidaBloco and VoltaBloco files frame
        // that break.
        events.Programs[7] = new MsProgramModel
        {
            Id = 7, Name = "Jornal", Kind = MsProgramKind.Programa, BreakCommercials = 1, BreakHoraCerta = true, ComerciaisFolder = "/spots",
            Slots =
            [
                new MsProgramSlot { Role = MsSlotRole.Abertura, FilePath = files[0].FilePath },
                new MsProgramSlot { Role = MsSlotRole.Bloco, Position = 2, FilePath = files[2].FilePath },
                new MsProgramSlot { Role = MsSlotRole.Bloco, Position = 1, FilePath = files[1].FilePath },
                new MsProgramSlot { Role = MsSlotRole.SaidaBloco, FilePath = files[3].FilePath },
                new MsProgramSlot { Role = MsSlotRole.VoltaBloco, FilePath = files[4].FilePath },
                new MsProgramSlot { Role = MsSlotRole.Encerramento, FilePath = files[5].FilePath },
            ],
        };
        events.Events.Add(new MsEvent { Id = 1, Name = "Jornal", Kind = MsEventKind.Programete, ProgramModelId = 7, StartDate = Day, StartMinute = 630, Timing = MsEntryTiming.ForcarAlmoco });

        // Every item the program produces carries the event's reference, so this filter keeps
        // exactly the program's output.
        var items = Generate(Songs(4, 4), events: events).Grades.Single().Items.Where(i => i.Reference == "evento:1").ToList();

        // Expected order: opening, block 1, then the break (exit, spot, time check, return), then
        // block 2 and the closing; the first item starts at minute 630, 10:30.
        Assert.Equal(
            ["abertura", "bloco1", "saida", "spot", "Hora certa", "volta", "bloco2", "encerramento"],
            items.Select(i => i.Title));
        Assert.Equal(At(10, 30), items[0].Start);
    }

    [Fact]
    public void EmptyPoolLeavesItsStepOutWithAWarning()
    {
        // Only the music pool is filled, so the Comercial step has nothing to draw on. It must be
        // dropped with exactly one warning, while the music steps still play.
        var result = Generate(Songs(4, 4), steps: [new MsBlockStep(MsStepKind.Musica, 2), new MsBlockStep(MsStepKind.Comercial, 1)]);

        Assert.NotEmpty(Played(result));
        Assert.Single(result.Warnings, w => w.Contains("nenhum arquivo válido") && w.Contains("Comercial"));

        // With an empty music pool nothing can be placed, and the whole 10:00–11:00 window is
        // reported as having no programming.
        var nothing = Generate([]);
        Assert.Empty(nothing.Grades.Single().Items);
        Assert.Contains(nothing.Warnings, w => w.Contains("10:00–11:00 ficou sem programação"));
    }

    [Theory]
    [InlineData(MsHoraCertaMode.Off, new int[0], new int[0])]
    [InlineData(MsHoraCertaMode.EveryHour, new int[0], new[] { 10, 11 })]
    [InlineData(MsHoraCertaMode.FixedHours, new[] { 11, 15 }, new[] { 11 })]
    public void TimeChecksFollowTheMode(MsHoraCertaMode mode, int[] hours, int[] expected)
    {
        // The window runs from 10:00 to 12:00 here. EveryHour gives checks at 10 and 11, and
        // FixedHours keeps only 11 of {11, 15}, since 15:00 is outside the window. Every check
        // must begin within the first three minutes of its hour.
        var settings = new MsSettings { HoraCertaMode = mode, HoraCertaHours = [.. hours], ArtistSeparationSongs = 0 };

        var checks = Generate(Songs(4, 4), endMinute: 720, settings: settings).Grades.Single().Items
            .Where(i => i.Kind == MsGradeEntryKind.HoraCerta).ToList();

        Assert.Equal(expected, checks.Select(c => c.Start.Hour));
        Assert.All(checks, c => Assert.True(c.Start.Minute < 3));
    }
}
