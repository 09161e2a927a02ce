/*
 * Exercises the data layer's repositories and services against a fresh database in each test.
 * Covered are tracks imported from silent WAV files, the on-air playlist, carts, settings,
 * scheduler occurrences, campaigns, the play log, streaming sources, the licence cache, backups,
 * sequence lists and clocks. Each test builds its own DataHost, so the store starts empty apart
 * from rows the data part seeds, such as the system cart bank and the categories. Track titles
 * come from file names without the extension, and several asserts rely on this.
 */
using Dapper;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Data;

namespace RadioAutomation.Tests.Data;

public class DataTests
{
    [Fact]
    public async Task ImportedWavIsFoundBySearch()
    {
        using var host = new DataHost();
        var import = host.Get<ITrackImportService>();
        var tracks = host.Get<ITrackRepository>();

        // Duration is read from the WAV itself: 500 ms of 8 kHz audio gives 500.
        var track = await import.ImportFileAsync(host.Wav("Bom Dia Ouvinte.wav", 500));

        Assert.NotNull(track);
        Assert.Equal(500, track.DurationMs);
        // Two lowercase fragments from different words match the title, so search matches parts of
        // words regardless of case.
        var found = Assert.Single(await tracks.SearchAsync("dia ouv", null, 300));
        Assert.Equal(track.Id, found.Id);
        Assert.Equal("Bom Dia Ouvinte", found.Title);
        // A second import of the same path gives the stored track.
        Assert.Equal(track.Id, (await import.ImportFileAsync(track.FilePath))!.Id);
    }

    [Fact]
    public async Task SystemAndDeletedTracksStayOutOfSearch()
    {
        using var host = new DataHost();
        var import = host.Get<ITrackImportService>();
        var tracks = host.Get<ITrackRepository>();
        var system = await import.ImportFileAsync(host.Wav("a.wav"));
        var deleted = await import.ImportFileAsync(host.Wav("b.wav"));
        var kept = await import.ImportFileAsync(host.Wav("c.wav"));

        await tracks.MarkSystemAsync(system!.Id);
        await tracks.SoftDeleteAsync(deleted!.Id);

        // A null query lists every searchable track. Only the plain one remains, yet the system
        // track can still be read by id.
        Assert.Equal([kept!.Id], (await tracks.SearchAsync(null, null, 300)).Select(t => t.Id));
        Assert.NotNull(await tracks.GetByIdAsync(system.Id));
    }

    [Fact]
    public async Task OnAirListTakesReordersReplacesAndDeletesItems()
    {
        using var host = new DataHost();
        var playlists = host.Get<IPlaylistRepository>();
        var track = await host.Get<ITrackImportService>().ImportFileAsync(host.Wav("song.wav"));
        var onAir = await playlists.GetOrCreateOnAirPlaylistAsync();
        // The on-air playlist is created on first request and is the first playlist, so later
        // calls use id 1 directly.
        Assert.Equal(1, onAir.Id);

        var items = new List<PlaylistItem>();
        for (var i = 0; i < 3; i++)
        {
            var item = new PlaylistItem { PlaylistId = onAir.Id, ItemType = PlaylistItemType.Track, TrackId = track!.Id };
            // AddItemAsync both returns the new id and writes it into the item.
            Assert.Equal(await playlists.AddItemAsync(item), item.Id);
            items.Add(item);
        }
        async Task<List<int>> Ids() => (await playlists.GetItemsAsync(1)).Select(i => i.Id).ToList();
        Assert.Equal(items.Select(i => i.Id), await Ids());
        Assert.Equal("song", (await playlists.GetItemAsync(items[0].Id))!.Track!.Title);

        // Reorder takes the full list of ids in their new order.
        await playlists.ReorderAsync(1, [items[2].Id, items[0].Id, items[1].Id]);
        Assert.Equal([items[2].Id, items[0].Id, items[1].Id], await Ids());

        items[0].Status = PlaylistItemStatus.Played;
        await playlists.UpdateItemAsync(items[0]);
        Assert.Equal(PlaylistItemStatus.Played, (await playlists.GetItemAsync(items[0].Id))!.Status);

        var replacement = new List<PlaylistItem>
        {
            new() { ItemType = PlaylistItemType.Command, CommandPayload = "#MRS-CMD: STOP" },
            new() { ItemType = PlaylistItemType.Track, TrackId = track!.Id },
        };
        // The replacement items carry no playlist id. Replacing puts them in playlist 1 and fills
        // in their ids, which the next line compares.
        await playlists.ReplacePlaylistAsync(1, replacement);
        Assert.Equal(replacement.Select(i => i.Id), await Ids());

        await playlists.DeleteItemAsync(replacement[0].Id);
        Assert.Equal([replacement[1].Id], await Ids());
    }

    [Fact]
    public async Task CartBankIsKeptRenamedAndDeleted()
    {
        using var host = new DataHost();
        var carts = host.Get<ICartRepository>();
        var track = await host.Get<ITrackImportService>().ImportFileAsync(host.Wav("vinheta.wav"));

        var bank = new CartBank { Name = "MANHÃ", SortOrder = 1 };
        await carts.AddBankAsync(bank);
        var cart = new Cart { BankId = bank.Id, SlotNumber = 3, Name = "Vinheta", TrackId = track!.Id };
        await carts.UpsertCartAsync(cart);
        cart.Hotkey = "F3";
        // The second upsert updates the same cart rather than adding one, as the single result
        // below shows.
        await carts.UpsertCartAsync(cart);

        var saved = Assert.Single(await carts.GetCartsByBankAsync(bank.Id));
        // The cart's track is joined in, with its title taken from the file name.
        Assert.Equal(("F3", 3, "vinheta"), (saved.Hotkey, saved.SlotNumber, saved.Track!.Title));

        await carts.RenameBankAsync(bank.Id, "TARDE");
        Assert.Contains(await carts.GetBanksAsync(), b => b.Id == bank.Id && b.Name == "TARDE");

        Assert.True(await carts.DeleteBankAsync(bank.Id));
        // Deleting a bank also deletes its carts.
        Assert.Null(await carts.GetCartAsync(cart.Id));
        // The GERAL bank is the system bank and stays.
        var geral = Assert.Single(await carts.GetBanksAsync());
        Assert.True(geral.IsSystem);
        // The system bank survives, and DeleteBankAsync reports false for it.
        Assert.False(await carts.DeleteBankAsync(geral.Id));
    }

    [Fact]
    public async Task SettingsAreKept()
    {
        using var host = new DataHost();
        var settings = host.Get<ISettingsStore>();

        Assert.Null(await settings.GetAsync("mix.crossfade_ms"));
        await settings.SetAsync("mix.crossfade_ms", "3000");
        // A second set of the same key overwrites the first.
        await settings.SetAsync("mix.crossfade_ms", "2500");

        Assert.Equal("2500", await settings.GetAsync("mix.crossfade_ms"));
    }

    [Fact]
    public async Task SchedulerOccurrencesComeBackDueAndChangeStatus()
    {
        using var host = new DataHost();
        var scheduler = host.Get<ISchedulerRepository>();
        // A fixed now makes the test independent of the wall clock.
        var now = new DateTime(2030, 5, 6, 10, 0, 0);
        var definition = new SchedulerDefinition
        {
            Name = "Hora certa", ItemType = SchedulerItemType.Command, RecurrenceType = SchedulerRecurrenceType.Daily,
            StartTime = new TimeSpan(9, 59, 30), TargetPayload = "{}",
        };
        await scheduler.AddDefinitionAsync(definition);
        // One occurrence is 30 s before now and so is due; the other, an hour later, is not.
        var past = new SchedulerOccurrence { DefinitionId = definition.Id, OccurrenceAt = now.AddSeconds(-30) };
        var later = new SchedulerOccurrence { DefinitionId = definition.Id, OccurrenceAt = now.AddHours(1) };
        await scheduler.AddOccurrenceAsync(past);
        await scheduler.AddOccurrenceAsync(later);

        var due = Assert.Single(await scheduler.GetDueOccurrencesAsync(now));
        Assert.Equal(past.Id, due.Id);
        // The due occurrence comes back with its definition attached.
        Assert.Equal(("Hora certa", new TimeSpan(9, 59, 30)), (due.Definition!.Name, due.Definition.StartTime));
        Assert.True(await scheduler.OccurrenceExistsAsync(definition.Id, later.OccurrenceAt));

        // Marking it played takes it off the due list and stamps TriggeredAt with actualAt.
        await scheduler.UpdateOccurrenceStatusAsync(past.Id, SchedulerOccurrenceStatus.Played, actualAt: now);

        Assert.Empty(await scheduler.GetDueOccurrencesAsync(now));
        // The window runs from an hour before to two hours after now. It holds both occurrences,
        // earliest first, and the later one is still Pending by default.
        var upcoming = await scheduler.GetUpcomingOccurrencesAsync(now.AddHours(-1), now.AddHours(2));
        Assert.Equal([SchedulerOccurrenceStatus.Played, SchedulerOccurrenceStatus.Pending], upcoming.Select(o => o.Status));
        Assert.Equal(now, upcoming[0].TriggeredAt);
    }

    [Fact]
    public async Task DisabledDefinitionLosesItsPendingOccurrences()
    {
        using var host = new DataHost();
        var scheduler = host.Get<ISchedulerRepository>();
        var now = new DateTime(2030, 5, 6, 10, 0, 0);
        var definition = new SchedulerDefinition { Name = "Vinheta", RecurrenceType = SchedulerRecurrenceType.Daily };
        await scheduler.AddDefinitionAsync(definition);
        // An occurrence at exactly now, which is pending until the definition is disabled.
        await scheduler.AddOccurrenceAsync(new SchedulerOccurrence { DefinitionId = definition.Id, OccurrenceAt = now });

        definition.Enabled = false;
        await scheduler.UpdateDefinitionAsync(definition);

        // After disabling, no occurrence of the definition is due at now.
        Assert.Empty(await scheduler.GetDueOccurrencesAsync(now));
        Assert.False(Assert.Single(await scheduler.GetDefinitionsAsync()).Enabled);
    }

    [Fact]
    public async Task CampaignWithSpotsIsActiveInItsPeriod()
    {
        using var host = new DataHost();
        var campaigns = host.Get<ICampaignRepository>();
        var client = new Client { Name = "Padaria Central", Ramo = "Alimentação" };
        await host.Get<IClientRepository>().AddAsync(client);
        var track = await host.Get<ITrackImportService>().ImportFileAsync(host.Wav("spot.wav"));
        var campaign = new Campaign
        {
            ClientId = client.Id, Name = "Pão quente", StartDate = new DateTime(2030, 3, 1), EndDate = new DateTime(2030, 3, 31),
            TimeWindows = [new TimeWindow { From = TimeSpan.FromMinutes(10), To = TimeSpan.FromMinutes(20) }],
        };
        await campaigns.AddAsync(campaign);
        await campaigns.AddSpotAsync(new CommercialSpot { CampaignId = campaign.Id, TrackId = track!.Id, InsertionsPerDay = 4 });

        // The campaign is still active on its end date, so the end is inclusive. The client name
        // is joined in, and the time window round-trips.
        var active = Assert.Single(await campaigns.GetActiveAsync(new DateTime(2030, 3, 31)));
        Assert.Equal(("Pão quente", "Padaria Central"), (active.Name, active.ClientName));
        Assert.Equal(TimeSpan.FromMinutes(20), Assert.Single(active.TimeWindows).To);
        var spot = Assert.Single(await campaigns.GetSpotsAsync(campaign.Id));
        Assert.Equal((4, "spot"), (spot.InsertionsPerDay, spot.Track!.Title));
        // One day past the end, nothing is active.
        Assert.Empty(await campaigns.GetActiveAsync(new DateTime(2030, 4, 1)));

        await campaigns.DeleteAsync(campaign.Id);
        // Deleting the campaign removes its spots.
        Assert.Empty(await campaigns.GetSpotsAsync(campaign.Id));
    }

    [Fact]
    public async Task PlayLogAnswersByPeriodClientCampaignAndType()
    {
        using var host = new DataHost();
        var log = host.Get<IPlayLogRepository>();
        var client = new Client { Name = "Loja" };
        await host.Get<IClientRepository>().AddAsync(client);
        var day = new DateTime(2030, 1, 10, 8, 0, 0);
        await log.AddAsync(new PlayLogEntry { PlayedAt = day, TitleSnapshot = "Música" });
        await log.AddAsync(new PlayLogEntry
        {
            PlayedAt = day.AddHours(1), ItemType = "comercial", ClientId = client.Id, CampaignId = 7, TitleSnapshot = "Spot",
        });
        await log.AddAsync(new PlayLogEntry { PlayedAt = day.AddDays(1), TitleSnapshot = "Amanhã" });

        static IEnumerable<string> Titles(IReadOnlyList<PlayLogEntry> e) => e.Select(x => x.TitleSnapshot);
        // Midnight to one second before the next midnight takes the two entries of that day.
        Assert.Equal(["Música", "Spot"], Titles(await log.QueryAsync(from: day.Date, to: day.Date.AddDays(1).AddSeconds(-1))));
        Assert.Equal(["Spot"], Titles(await log.QueryAsync(clientId: client.Id)));
        Assert.Equal(["Spot"], Titles(await log.QueryAsync(campaignId: 7)));
        Assert.Equal(["Spot"], Titles(await log.QueryAsync(itemType: "comercial")));
        // A single positional argument is the start of the period, so only the next day's entry
        // comes back.
        Assert.Equal(["Amanhã"], Titles(await log.QueryAsync(day.AddHours(2))));
        // Entries filtered by client come back with the client's name joined in.
        Assert.Equal("Loja", (await log.QueryAsync(clientId: client.Id))[0].ClientName);
    }

    [Fact]
    public async Task StreamingSourcesWatchdogEventsAndLicenceTokenAreKept()
    {
        using var host = new DataHost();
        var sources = host.Get<IStreamingSourceRepository>();
        var station = new StreamingSource { Name = "Rádio Web", Url = "http://127.0.0.1:8000/ao-vivo" };
        await sources.UpsertAsync(station);
        var output = new StreamingSource { Name = "Saída", Kind = StreamingSourceKind.ShoutcastOut, IsOutput = true, Host = "127.0.0.1", Port = 8000 };
        var outputId = await sources.UpsertAsync(output);
        output.Mount = "/live";
        // Upserting an existing source returns the same id and keeps the new mount.
        Assert.Equal(outputId, await sources.UpsertAsync(output));

        Assert.Equal(2, (await sources.GetAllAsync()).Count);
        // Only sources marked as output come back here.
        var savedOutput = Assert.Single(await sources.GetOutputsAsync());
        Assert.Equal((outputId, StreamingSourceKind.ShoutcastOut, "/live"), (savedOutput.Id, savedOutput.Kind, savedOutput.Mount));
        await sources.DeleteAsync(station.Id);
        Assert.Null(await sources.GetByIdAsync(station.Id));

        var watchdog = new WatchdogEvent { Kind = "silencio", Detail = "30 s" };
        await host.Get<IWatchdogEventRepository>().AddAsync(watchdog);
        // AddAsync writes the new id into the event.
        Assert.True(watchdog.Id > 0);

        var cache = host.Get<ILicenseCacheRepository>();
        await cache.SaveAsync(new CachedLicenseToken { LicenseId = "L1", TokenBlob = "{}", Signature = "s1", OfflineValidUntil = new DateTime(2030, 1, 1) });
        await cache.SaveAsync(new CachedLicenseToken { LicenseId = "L2", TokenBlob = "{}", Signature = "s2", OfflineValidUntil = new DateTime(2030, 2, 1) });
        var token = await cache.GetAsync();
        // Two tokens are saved but one is read back: the one saved second.
        Assert.Equal(("L2", "s2", new DateTime(2030, 2, 1)), (token!.LicenseId, token.Signature, token.OfflineValidUntil));
        await cache.ClearAsync();
        Assert.Null(await cache.GetAsync());
    }

    [Fact]
    public async Task BackupMakesCopyListsItAndTrimsOldAutomaticOnes()
    {
        using var host = new DataHost();
        var backups = host.Get<IBackupService>();
        await host.Get<ISettingsStore>().SetAsync("ui.theme", "dark");

        var manual = await backups.CreateBackupAsync("manual");
        Assert.True(File.Exists(manual));
        // The copy is a full database, so the setting written before the backup is in it.
        await using (var copy = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={manual}"))
            Assert.Equal("dark", await copy.ExecuteScalarAsync<string>("SELECT value FROM settings WHERE key = 'ui.theme';"));

        // Fifteen automatic backups from earlier days, oldest first.
        var old = new List<string>();
        // Fifteen fake automatic rows, one day apart, each point at a small real file so that
        // deletion on disk can be checked.
        await using (var connection = host.Get<ISqliteConnectionFactory>().CreateOpenConnection())
            for (var i = 0; i < 15; i++)
            {
                var file = Path.Combine(host.Dir, $"old-{i}.db");
                File.WriteAllText(file, "x");
                old.Add(file);
                await connection.ExecuteAsync(
                    "INSERT INTO backups (kind, file_path, size_bytes, created_at) VALUES ('automatico_diario', @file, 1, @at);",
                    new { file, at = new DateTime(2020, 1, 1).AddDays(i) });
            }

        // This makes sixteen automatic backups. After it, 14 remain, so the two oldest rows and
        // their files are removed.
        var daily = await backups.CreateBackupAsync("automatico_diario");

        var history = await backups.GetHistoryAsync();
        // History is listed newest first, so the new backup heads it.
        Assert.Equal(daily, history[0].FilePath);
        Assert.Equal(14, history.Count(b => b.Kind == "automatico_diario"));
        Assert.Contains(history, b => b.FilePath == manual);
        // The two oldest files are gone and the third stays; the manual backup is not touched by
        // the trim.
        Assert.Equal([false, false], old.Take(2).Select(File.Exists));
        Assert.True(File.Exists(old[2]));
    }

    [Fact]
    public async Task SequenceListHandsOutNextTracksInTurnAndResets()
    {
        using var host = new DataHost();
        var seq = host.Get<ISeqListService>();
        var paths = new[] { host.Wav("um.wav"), host.Wav("dois.wav"), host.Wav("tres.wav") };

        // A null id saves a new list, and Count reports its three paths.
        var list = await seq.SaveAsync(null, "Manhã", paths);
        Assert.Equal(3, list.Count);

        static IEnumerable<string> Titles(IReadOnlyList<Track> t) => t.Select(x => x.Title);
        Assert.Equal(["um", "dois"], Titles(await seq.TakeNextAsync(list.Id, 2)));
        // The position carries over between calls and wraps: after two of three, the next two are
        // the third and the first.
        Assert.Equal(["tres", "um"], Titles(await seq.TakeNextAsync(list.Id, 2)));
        await seq.ResetPositionAsync(list.Id);
        // Reset returns the position to the first track.
        Assert.Equal(["um"], Titles(await seq.TakeNextAsync(list.Id, 1)));
        // Paths come back in the order they were saved.
        Assert.Equal(paths, await seq.ReadPathsAsync(list.Id));
    }

    [Fact]
    public async Task ClockKeepsItsSlotsAndProgramItsWeekdays()
    {
        using var host = new DataHost();
        var programming = host.Get<IProgrammingRepository>();
        // Categories are seeded by the data part; the test takes the first one of the given kind.
        var category = (await host.Get<ICategoryRepository>().GetAllAsync()).First(c => c.Kind == CategoryKind.Vinheta);
        var clock = new Clock
        {
            Name = "Manhã",
            Items = [new ClockItem { Kind = ClockItemKind.Categoria, CategoryId = category.Id }, new ClockItem { Kind = ClockItemKind.HoraCerta }],
        };
        await programming.SaveClockAsync(clock);
        var program = new RadioProgram
        {
            Name = "Bom dia", ClockId = clock.Id, StartHour = 6, EndHour = 10, Weekdays = [DayOfWeek.Monday, DayOfWeek.Friday],
        };
        await programming.SaveProgramAsync(program);

        var saved = Assert.Single(await programming.GetClocksAsync());
        // Clock items keep their order and come back with the category name joined in.
        Assert.Equal([ClockItemKind.Categoria, ClockItemKind.HoraCerta], saved.Items.Select(i => i.Kind));
        Assert.Equal(category.Name, saved.Items[0].CategoryName);
        var savedProgram = Assert.Single(await programming.GetProgramsAsync());
        // The program comes back with its clock's name and a label of its two weekdays in order.
        Assert.Equal(("Manhã", "Seg, Sex"), (savedProgram.ClockName, savedProgram.WeekdaysLabel));

        await programming.DeleteClockAsync(clock.Id);
        // Deleting a clock also removes the programs that use it.
        Assert.Empty(await programming.GetProgramsAsync());
    }
}
