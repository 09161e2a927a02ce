/*
 * Runs the media scheduler's services end to end against a database and WAV files that each MsHost
 * writes. Covered are inventory scanning, day generation, saving grids, export to the exchange
 * folder, the autopilot file, backups, health checks and repository round trips. Most tests first
 * call SetUpAsync, which seeds sources, settings and a block template and can also scan the
 * inventory so that generation has material. One test calls the static BuildPools with hand-built
 * lists and needs no host.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models.MidiaScheduler;
using RadioAutomation.Data;
using RadioAutomation.Data.MidiaScheduler;

namespace RadioAutomation.Tests.MidiaScheduler;

/// <summary>The grid generator's jobs through AddMidiaSchedulerData's services, on WAV files the tests write.</summary>
public class MidiaSchedulerServiceTests
{
    /// <summary>
    /// Day falls on a Monday, which the weekly recurrence check at the end depends on.
    /// </summary>
    private static readonly DateOnly Day = new(2026, 3, 2);

    /// <summary>
    /// Three artists with two 10 s songs each and two 5 s commercials; a 10:00–10:05 window filled with blocks
    /// of three songs and a commercial; artists two songs apart.
    /// </summary>
    private static async Task<string> SetUpAsync(MsHost host, bool scan = true)
    {
        var repo = host.Get<IMidiaSchedulerRepository>();
        // The "Artist - Title" file names are where the scan takes artist and title from, as the
        // first test checks.
        foreach (var artist in new[] { "Ana", "Bia", "Caio" })
        {
            for (var n = 1; n <= 2; n++)
                host.Wav("musicas", $"{artist} - Canção {n}.wav", 10_000);
        }

        host.Wav("comerciais", "Loja.wav", 5_000);
        host.Wav("comerciais", "Padaria.wav", 5_000);
        var music = host.Folder("musicas");
        await repo.ReplaceSourcesAsync(MsSourceKind.Music, [new MsSource { FolderPath = music }]);
        await repo.ReplaceSourcesAsync(MsSourceKind.Commercial, [new MsSource { FolderPath = host.Folder("comerciais") }]);
        // Minutes count from midnight, so 600 to 605 is 10:00 to 10:05, and a song is only kept
        // apart from the two songs before it, with no time gap.
        await repo.SaveSettingsAsync(new MsSettings
        {
            DailyStartMinute = 600, DailyEndMinute = 605, ArtistSeparationSongs = 2, ArtistSeparationMinutes = 0,
            ExchangeFolder = Path.Combine(host.Dir, "troca"),
        });
        await repo.SaveTemplateAsync(new MsBlockTemplate { Name = "Manhã", Steps = MsBlockTemplate.DefaultSteps(3, 1, 0) });
        // scan is false in tests that check the scan itself or need no inventory.
        if (scan)
            await host.Get<MsGenerationService>().RefreshInventoryAsync();
        // The music folder path is returned so that tests can map it and compare exported paths
        // against it.
        return music;
    }

    [Fact]
    public async Task ScanCatalogsTheWavFilesAndMarksBrokenOnes()
    {
        using var host = new MsHost();
        await SetUpAsync(host, scan: false);
        // A .wav name holding text, so the scan must reject it as invalid.
        File.WriteAllText(Path.Combine(host.Folder("musicas"), "Quebrada.wav"), "isto não é áudio");
        var service = host.Get<MsGenerationService>();

        var first = await service.RefreshInventoryAsync();
        var again = await service.RefreshInventoryAsync();

        // Nine added is six songs, two commercials and the broken file, and only the broken file
        // is invalid.
        Assert.Equal((9, 1), (first.Added, first.Invalid));
        Assert.Equal(6, first.ValidByKind[MsSourceKind.Music]);
        Assert.Equal(2, first.ValidByKind[MsSourceKind.Commercial]);
        // The second scan finds eight unchanged, which is only the valid files.
        Assert.Equal(8, again.Unchanged);
        var song = (await host.Get<MsGenerationStore>().GetInventoryAsync()).Single(i => i.FilePath.EndsWith("Bia - Canção 2.wav"));
        // Artist and title are split from the file name, and the duration is the 10 000 ms the WAV
        // was written with.
        Assert.Equal(("Bia", "Canção 2", 10_000, true), (song.Artist, song.Title, song.DurationMs, song.IsValid));
    }

    [Fact]
    public async Task GeneratedDayKeepsSeparationAndCyclesAndPlacesTheEventAtItsTime()
    {
        using var host = new MsHost();
        await SetUpAsync(host);
        // The event file sits outside every source folder, so only the event can place it in the
        // grid.
        var notice = host.Wav("eventos", "Aviso.wav", 5_000);
        await host.Get<IMidiaSchedulerRepository>().SaveEventAsync(new MsEvent
        {
            Name = "Aviso", Kind = MsEventKind.CueTone, FilePath = notice, StartDate = Day, StartMinute = 602,
            Recurrence = MsRecurrence.Once, Timing = MsEntryTiming.Absolute,
        });

        // A fixed seed makes the order reproducible, and export false leaves the exchange folder
        // untouched.
        var outcome = await host.Get<MsGenerationService>().GenerateAsync(new MsGenerationRequest { FirstDay = Day, Seed = 3 }, export: false);

        var grade = Assert.Single(outcome.Grades);
        Assert.Equal("Manhã", grade.TemplateName);
        var songs = grade.Items.Where(i => i.Kind == MsGradeEntryKind.Musica).ToList();
        // At least twelve songs gives two full runs of six for the cycle checks below.
        Assert.True(songs.Count >= 12);
        // With three artists and a separation of two songs, each song must differ from both songs
        // before it, so the artists rotate in a fixed order of three.
        for (var i = 2; i < songs.Count; i++)
            Assert.DoesNotContain(songs[i].Artist, new[] { songs[i - 1].Artist, songs[i - 2].Artist });
        // Each run of six songs is the whole pool once: no repeat before the cycle is used up.
        Assert.Equal(6, songs.Take(6).Select(s => s.FilePath).Distinct().Count());
        Assert.Equal(6, songs.Skip(6).Take(6).Select(s => s.FilePath).Distinct().Count());
        var evt = Assert.Single(grade.Items, i => i.FilePath == notice);
        // StartMinute 602 becomes 10:02 on Day, and the Absolute timing is kept on the grid item.
        Assert.Equal((Day.ToDateTime(new TimeOnly(10, 2)), MsEntryTiming.Absolute), (evt.Start, evt.Timing));
        Assert.Empty(outcome.Warnings);
    }

    [Fact]
    public async Task GeneratedGridIsSavedAsApprovedWithItsCycles()
    {
        using var host = new MsHost();
        await SetUpAsync(host);
        var service = host.Get<MsGenerationService>();

        // The same day is generated twice, and the single summary shows that the second grid
        // replaced the first.
        await service.GenerateAsync(new MsGenerationRequest { FirstDay = Day, Seed = 1 }, export: false);
        var second = Assert.Single((await service.GenerateAsync(new MsGenerationRequest { FirstDay = Day, Seed = 2 }, export: false)).Grades);

        var summary = Assert.Single(await service.ListGridsAsync());
        Assert.Equal((Day, "aprovada", second.Items.Count), (summary.Date, summary.Status, summary.Items));
        var saved = await service.GetGridAsync(Day);
        Assert.Equal(second.Items.Select(i => (i.Seq, i.Start, i.Kind, i.FilePath, i.DurationMs)),
            saved!.Items.Select(i => (i.Seq, i.Start, i.Kind, i.FilePath, i.DurationMs)));
        // The music pool's key is the lowercased kind name, and a cycle number above 1 shows the
        // six-song pool was used up at least once.
        var cycle = Assert.Single(await host.Get<MsGenerationStore>().GetCyclesAsync(), c => c.PoolKey == MsSourceKind.Music.ToString().ToLowerInvariant());
        Assert.True(cycle.CycleNumber > 1);
    }

    [Fact]
    public void TemplatePoolHoldsOnlyItsOwnKindUnderItsFolder()
    {
        var pools = MsGenerationService.BuildPools(
            [new MsSource { Kind = MsSourceKind.Entry, TemplateId = 7, FolderPath = "/acervo/vinhetas" }],
            [new MsInventoryItem { FilePath = "/acervo/vinhetas/abertura.wav", Kind = MsSourceKind.Entry },
             new MsInventoryItem { FilePath = "/acervo/vinhetas/musicas/canção.wav", Kind = MsSourceKind.Music }]);

        // The music file lies under template 7's folder but is left out because of its kind, so
        // only the Entry file reaches the pool.
        Assert.Equal(["/acervo/vinhetas/abertura.wav"], pools.ByTemplate[(7, MsSourceKind.Entry)].Select(i => i.FilePath));
    }

    [Fact]
    public async Task GridIsDeliveredToTheExchangeFolderWithTheStudioPaths()
    {
        using var host = new MsHost();
        var music = await SetUpAsync(host);
        var repo = host.Get<IMidiaSchedulerRepository>();
        var settings = await repo.GetSettingsAsync();
        // Exported music paths are rewritten from the local folder to the share, while the stored
        // grid keeps the local paths, as checked below.
        settings.PathMappings.Add(new MsPathMapping { From = music, To = @"\\AR\Musicas" });
        await repo.SaveSettingsAsync(settings);
        var service = host.Get<MsGenerationService>();
        var exchange = host.Get<MsExchangeStore>();
        var folder = settings.GetExchangeFolder();

        var outcome = await service.GenerateAsync(new MsGenerationRequest { FirstDay = Day, Seed = 1 });

        // One day exported with no error.
        Assert.Equal((1, null), (outcome.Exported, outcome.ExportError));
        var delivered = await exchange.ReadGradeAsync(folder, Day);
        Assert.All(delivered!.Items.Where(i => i.Kind == MsGradeEntryKind.Musica), i => Assert.StartsWith(@"\\AR\Musicas\", i.FilePath));
        Assert.StartsWith(music, (await service.GetGridAsync(Day))!.Items.First(i => i.Kind == MsGradeEntryKind.Musica).FilePath);

        // Delivered again from the store; a day without a grid is skipped.
        File.Delete(Path.Combine(folder, MsGradeFile.FileName(Day)));
        // Two days are asked for but only Day has a grid, so one is exported and the next day is
        // skipped without an error.
        Assert.Equal((1, null), await service.ExportAsync([Day, Day.AddDays(1)]));
        Assert.Equal([Day], exchange.ListGradeDates(folder));
    }

    [Fact]
    public async Task AutopilotFileNamesTheEmergencyFoldersOrElseTheMusicFolders()
    {
        using var host = new MsHost();
        var music = await SetUpAsync(host, scan: false);
        var repo = host.Get<IMidiaSchedulerRepository>();
        var service = host.Get<MsGenerationService>();
        var exchange = host.Get<MsExchangeStore>();
        var folder = (await repo.GetSettingsAsync()).GetExchangeFolder();

        // No inventory is needed here; with no emergency source, the folder list falls back to the
        // music folder.
        Assert.Null(await service.ExportAutopilotAsync());
        Assert.Equal([music], (await exchange.ReadAutopilotAsync(folder))!.Folders);

        var emergency = host.Folder("emergencia");
        await repo.ReplaceSourcesAsync(MsSourceKind.Emergencia, [new MsSource { FolderPath = emergency }]);
        Assert.Null(await service.ExportAutopilotAsync());
        var autopilot = await exchange.ReadAutopilotAsync(folder);
        // Once an emergency source exists it fills Folders, while MusicFolders still lists the
        // music folder.
        Assert.Equal([emergency], autopilot!.Folders);
        Assert.Equal([music], autopilot.MusicFolders);
    }

    [Fact]
    public async Task BackupIsRestoredOverLaterChanges()
    {
        using var host = new MsHost();
        await SetUpAsync(host, scan: false);
        var repo = host.Get<IMidiaSchedulerRepository>();
        var backups = host.Get<MsBackupService>();

        var backup = await backups.CreateAsync();
        // The backup holds the music and commercial sources plus two templates, the built-in
        // "Padrão" and "Manhã".
        Assert.Equal((2, 2), (backups.ReadContents(backup.Path).Sources, backups.ReadContents(backup.Path).Templates));
        await repo.SaveTemplateAsync(new MsBlockTemplate { Name = "Tarde", Steps = MsBlockTemplate.DefaultSteps(4, 2, 1) });
        await repo.ReplaceSourcesAsync(MsSourceKind.Commercial, []);

        // Restoring first saves a safety backup of the current state, which holds three templates
        // because "Tarde" was added after the backup.
        var safety = await backups.RestoreAsync(backup.Path);

        // After the restore "Tarde" is gone and the commercial source is back, giving two sources.
        Assert.Equal(["Manhã", "Padrão"], (await repo.GetTemplatesAsync()).Select(t => t.Name).Order());
        Assert.Equal(2, (await repo.GetSourcesAsync()).Count);
        Assert.Equal(3, backups.ReadContents(safety.Path).Templates);
        // Two backups remain: the original and the safety copy.
        Assert.Equal(2, backups.List().Count);
    }

    [Fact]
    public async Task HealthCheckReportsTheMissingGridUntilTheDayIsDelivered()
    {
        using var host = new MsHost();
        await SetUpAsync(host);
        var diagnostics = host.Get<MsDiagnosticsService>();
        // Pinning the clock to 09:00 on Day makes "today" Day whatever the real date is.
        diagnostics.Clock = () => Day.ToDateTime(new TimeOnly(9, 0));

        var before = await diagnostics.RunAsync();
        Assert.Contains(before, c => c is { Level: MsCheckLevel.Error, Message: "Ainda não há programação de hoje." });
        Assert.Contains(before, c => c is { Level: MsCheckLevel.Ok, Area: "Pastas" });
        // Six songs in the pool is reported as too few, as a warning.
        Assert.Contains(before, c => c.Level == MsCheckLevel.Warning && c.Message.StartsWith("Só 6 músicas"));
        // No backup exists yet, so Backups is a warning.
        Assert.Contains(before, c => c is { Level: MsCheckLevel.Warning, Area: "Backups" });

        // Two days are generated and delivered, and a backup is made, which clears the grid error
        // and turns Backups to Ok.
        await host.Get<MsGenerationService>().GenerateAsync(new MsGenerationRequest { FirstDay = Day, Days = 2, Seed = 1 });
        await host.Get<MsBackupService>().CreateAsync();
        var after = await diagnostics.RunAsync();

        Assert.DoesNotContain(after, c => c.Level == MsCheckLevel.Error);
        Assert.Contains(after, c => c is { Level: MsCheckLevel.Ok, Area: "Backups" });
    }

    [Fact]
    public async Task DatabaseMigratesAndRepositoryKeepsSettingsTemplatesProgramsAndEvents()
    {
        using var host = new MsHost();
        var repo = host.Get<IMidiaSchedulerRepository>();
        // A fresh database holds one built-in template, which is also the default.
        var builtIn = Assert.Single(await repo.GetTemplatesAsync());
        Assert.True(builtIn.IsBuiltIn && builtIn.IsDefault);
        Assert.Equal(MsBlockTemplate.DefaultSteps(5, 4, 1).Select(s => (s.Kind, s.Quantity)), builtIn.Steps.Select(s => (s.Kind, s.Quantity)));
        // A second start on the same file finds nothing left to migrate.
        new ServiceCollection().AddMidiaSchedulerData(host.DatabasePath);

        await repo.SaveSettingsAsync(new MsSettings
        {
            HoraCertaMode = MsHoraCertaMode.FixedHours, HoraCertaHours = [7, 12, 30], DailyStartMinute = 360, DailyEndMinute = 300,
            PathMappings = [new MsPathMapping { From = @"D:\Musicas", To = @"\\AR\Musicas" }],
        });
        var settings = await repo.GetSettingsAsync();
        Assert.Equal((MsHoraCertaMode.FixedHours, 361, @"\\AR\Musicas"), (settings.HoraCertaMode, settings.DailyEndMinute, settings.PathMappings.Single().To));
        Assert.Equal([7, 12], settings.HoraCertaHours.Order());

        var nightId = await repo.SaveTemplateAsync(new MsBlockTemplate
        {
            Name = " Noite ", Steps = [new MsBlockStep(MsStepKind.DuploAleatorio, 2)], Weekdays = [DayOfWeek.Friday], StartMinute = 1080,
        });
        // Making "Noite" the default clears the default flag on the built-in template.
        await repo.SetDefaultTemplateAsync(nightId);
        var night = (await repo.GetTemplateAsync(nightId))!;
        Assert.Equal(("Noite", MsStepKind.DuploAleatorio, 2, 1080, 1440, true), (night.Name, night.Steps[0].Kind, night.Steps[0].Quantity, night.StartMinute, night.EndMinute, night.IsDefault));
        Assert.Equal([DayOfWeek.Friday], night.Weekdays);
        Assert.False((await repo.GetTemplateAsync(builtIn.Id))!.IsDefault);

        // The slots are saved out of order and read back sorted, with the opening at position 0
        // first and then blocks 1 and 2.
        var programId = await repo.SaveProgramModelAsync(new MsProgramModel
        {
            Name = "Jornal", Kind = MsProgramKind.Program, BreakCommercials = 2, ProgrammeteSource = MsProgrammeteSource.LatestEdition,
            Slots =
            [
                new MsProgramSlot { Role = MsSlotRole.Block, FilePath = "/b2.mp3", Position = 2 },
                new MsProgramSlot { Role = MsSlotRole.Opening, FilePath = "/abertura.mp3" },
                new MsProgramSlot { Role = MsSlotRole.Block, FilePath = "/b1.mp3", Position = 1 },
            ],
        });
        var program = (await repo.GetProgramModelAsync(programId))!;
        Assert.Equal((MsProgramKind.Program, 2, MsProgrammeteSource.LatestEdition), (program.Kind, program.BreakCommercials, program.ProgrammeteSource));
        Assert.Equal([(MsSlotRole.Opening, 0, "/abertura.mp3"), (MsSlotRole.Block, 1, "/b1.mp3"), (MsSlotRole.Block, 2, "/b2.mp3")],
            program.Slots.Select(s => (s.Role, s.Position, s.FilePath)));

        var eventId = await repo.SaveEventAsync(new MsEvent
        {
            Name = "Jornal", Kind = MsEventKind.Program, ProgramModelId = programId, StartDate = Day, StartMinute = 720,
            Recurrence = MsRecurrence.Weekly, Weekdays = [DayOfWeek.Monday, DayOfWeek.Wednesday], Timing = MsEntryTiming.Absolute,
        });
        await repo.SkipEventDayAsync(eventId, Day.AddDays(2));
        var ev = (await repo.GetEventAsync(eventId))!;
        Assert.Equal((MsEventKind.Program, programId, MsRecurrence.Weekly, MsEntryTiming.Absolute), (ev.Kind, ev.ProgramModelId, ev.Recurrence, ev.Timing));
        // The event repeats weekly on Monday and Wednesday. Day+0 is a Monday and occurs, Day+2 is
        // the skipped Wednesday, and Day+7 is the next Monday and occurs again.
        Assert.Equal([true, false, false, false, false, false, false, true], Enumerable.Range(0, 8).Select(d => ev.OccursOn(Day.AddDays(d))));

        // Deleting the program takes its slots with it; the event stays for the health check to name.
        await repo.DeleteProgramModelAsync(programId);
        using var connection = host.Get<ISqliteConnectionFactory>().CreateOpenConnection();
        // A raw count through Dapper on the store's own connection shows the slot rows are gone.
        Assert.Equal(0, connection.ExecuteScalar<int>("SELECT COUNT(*) FROM ms_program_slots;"));
        // The event that pointed at the deleted program is kept.
        Assert.Single(await repo.GetEventsAsync());
    }
}
