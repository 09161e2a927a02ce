/*
 * Covers the list commands that turn folder and category lines into real tracks, and the artist
 * separation rules they obey. It also covers resolving such a line ahead of play while audio runs,
 * and the programming engine that fills the on-air list from a clock. Tests seed tracks and WAVs
 * through SchedulerHost and act through ListCommands or IProgrammingService. They then read the
 * on-air playlist back to check order, ids and file paths.
 */
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler;

namespace RadioAutomation.Tests.Scheduler;

public class ListAndProgrammingTests
{
    /// <summary>
    /// Takes the first category the repository returns, so First throws if the store holds none.
    /// </summary>
    private static async Task<int> MusicCategoryAsync(SchedulerHost host)
        => (await host.Get<ICategoryRepository>().GetAllAsync()).First().Id;

    [Fact]
    public async Task Random_folder_and_category_commands_expand_to_tracks_under_separation()
    {
        using var host = new SchedulerHost();
        var category = await MusicCategoryAsync(host);
        // Two Banda A tracks and one Banda B track share the category, while the folder gets a
        // Banda A track and a plain Banda C file.
        var played = await host.TrackAsync("acervo/Banda A - Um.wav", 1000, category);
        await host.TrackAsync("acervo/Banda A - Dois.wav", 1000, category);
        var free = await host.TrackAsync("acervo/Banda B - Tres.wav", 1000, category);
        await host.TrackAsync("pasta/Banda A - Quatro.wav");
        var freeFile = host.Wav("pasta/Banda C - Cinco.wav");
        // Logging "Um" as played ten minutes ago puts Banda A under separation. That leaves Banda
        // B - Tres as the only category choice and Banda C - Cinco as the only folder choice.
        await host.Get<IPlayLogRepository>().AddAsync(new PlayLogEntry
        {
            TrackId = played.Id, PlayedAt = DateTime.Now.AddMinutes(-10), ItemType = "track",
            TitleSnapshot = "Um", ArtistSnapshot = "Banda A", Source = "test", Status = "tocado"
        });
        using var lists = host.ListCommands();

        var folderItem = await lists.AddToListAsync(new ListCommand(ListCommandKind.PlayFolder, Path: Path.Combine(host.Dir, "pasta")));
        var categoryItem = await lists.AddToListAsync(new ListCommand(ListCommandKind.PlayCategory, ListId: category));
        // Each expansion is forced at once instead of waiting for play to reach the line.
        await lists.ExpandItemNowAsync(folderItem.Id);
        await lists.ExpandItemNowAsync(categoryItem.Id);

        var items = await host.OnAirItemsAsync();
        Assert.Equal(2, items.Count);
        // The folder command keeps its line and gets the track; the category command becomes the track.
        Assert.Equal((folderItem.Id, freeFile), (items[0].Id, items[0].Track!.FilePath));
        Assert.Equal((PlaylistItemType.Track, free.Id), (items[1].ItemType, items[1].TrackId!.Value));
    }

    [Fact]
    public void Separators_saved_as_text_split_the_same_artists()
    {
        // As the settings window saves the default list and the scheduler loads it back.
        var rules = new SeparationRules
        {
            Separators = SeparationRules.ParseSeparators(SeparationRules.SeparatorsToText(SeparationRules.DefaultSeparators)),
        };

        // With the default separators after the text round trip, "AC/DC" stays one artist while
        // "&" splits Ana and Bia, and names come back in lower case.
        Assert.Equal(["ac/dc"], rules.ArtistsOf("AC/DC", "x.wav"));
        Assert.Equal(["ana", "bia"], rules.ArtistsOf("Ana & Bia", "x.wav"));
    }

    [Fact]
    public async Task Command_behind_a_short_item_is_resolved_ahead_and_plays()
    {
        using var host = new SchedulerHost();
        var audio = host.Get<IAudioEngine>();
        // The start handler and the polling loops below touch this queue at the same time, hence a
        // concurrent collection.
        var started = new System.Collections.Concurrent.ConcurrentQueue<string>();
        audio.TrackStarted += (_, e) => started.Enqueue(e.Item.Title);
        // The 3000 ms first track leaves time to see the folder line resolved before it ends, and
        // the 600 ms jingle keeps that line close behind.
        var first = await host.TrackAsync("primeira.wav", 3000);
        var jingle = await host.TrackAsync("vinheta.wav", 600);
        var last = await host.TrackAsync("ultima.wav", 500);
        host.Wav("pasta/da pasta.wav", 500);
        using var lists = host.ListCommands();
        var playlists = host.Get<IPlaylistRepository>();
        var onAirId = (await playlists.GetOrCreateOnAirPlaylistAsync()).Id;
        foreach (var track in new[] { first, jingle })
            await playlists.AddItemAsync(new PlaylistItem { PlaylistId = onAirId, ItemType = PlaylistItemType.Track, TrackId = track.Id });
        // The folder command lands between the jingle and the last track because the items before
        // and after it are added around it.
        var folder = await lists.AddToListAsync(new ListCommand(ListCommandKind.PlayFolder, Path: Path.Combine(host.Dir, "pasta")));
        await playlists.AddItemAsync(new PlaylistItem { PlaylistId = onAirId, ItemType = PlaylistItemType.Track, TrackId = last.Id });
        audio.SetQueue(await host.OnAirItemsAsync());
        await audio.PlayAsync();

        // The folder line lies within the look-ahead time while the first item is still on air.
        for (int i = 0; i < 40 && (await playlists.GetItemAsync(folder.Id))!.TrackId is null; i++) await Task.Delay(50);
        // The first track must still be on air when the folder line gains a TrackId, which shows
        // it was resolved ahead and not on reaching it.
        Assert.Equal(("primeira", true), (audio.OnAir?.Title, (await playlists.GetItemAsync(folder.Id))!.TrackId is not null));
        // Up to 100 polls of 50 ms wait for the last track, and the folder's WAV must have played
        // in its slot in the order.
        for (int i = 0; i < 100 && !started.Contains("ultima"); i++) await Task.Delay(50);
        Assert.Equal(["primeira", "vinheta", "da pasta", "ultima"], started);
    }

    [Fact]
    public async Task Programming_engine_fills_the_on_air_list_from_the_default_clock()
    {
        using var host = new SchedulerHost();
        var category = await MusicCategoryAsync(host);
        var opening = await host.TrackAsync("abertura.wav", 2000);
        var song = await host.TrackAsync("Banda - Musica.wav", 3000, category);
        var clockId = await host.Get<IProgrammingRepository>().SaveClockAsync(new Clock
        {
            Name = "Hora",
            Items =
            [
                new ClockItem { Position = 0, Kind = ClockItemKind.FixedFile, TrackId = opening.Id },
                new ClockItem { Position = 1, Kind = ClockItemKind.Category, CategoryId = category }
            ]
        });
        var programming = host.Get<IProgrammingService>();
        await programming.SetDefaultClockIdAsync(clockId);

        // Filling one minute plans two items: the fixed opening file and the category slot.
        Assert.Equal(2, await programming.FillPlaylistAsync(TimeSpan.FromMinutes(1)));

        var items = await host.OnAirItemsAsync();
        Assert.Equal(opening.Id, items[0].TrackId);
        // The category slot is stored as a PlayCategory command payload, not yet as a track.
        Assert.Equal(ListCommandKind.PlayCategory, ListCommandPayload.Parse(items[1].CommandPayload)!.Kind);
        // The planned category slot is resolved by the list commands when it is about to play.
        using var lists = host.ListCommands();
        await lists.ExpandItemNowAsync(items[1].Id);
        // After expansion both lines hold track ids, and the category line takes the only track in
        // that category.
        Assert.Equal([opening.Id, song.Id], (await host.OnAirItemsAsync()).Select(i => i.TrackId!.Value));
    }
}
