/*
 * Checks scheduled events: how recurrence definitions become occurrences and how a due occurrence
 * is queued or skipped for lateness. It also covers how a hard-time event cuts in over running
 * audio, how an events file is exported and imported, and how each recurrence type reads its JSON
 * config. Tests pin the engine or generator to a clock delegate and create definitions through Def
 * or the repository. They then run a tick or regenerate and inspect the on-air list, the
 * occurrence rows or an audio event log.
 */
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Scheduler;
using RadioAutomation.Scheduler.Recurrence;

namespace RadioAutomation.Tests.Scheduler;

public class ScheduledEventsTests
{
    /// <summary>
    /// Builds an enabled soft-time track definition at priority 50. Config carries the recurrence
    /// JSON, and maxDelay gives the minutes past which a due occurrence is skipped, as the late
    /// case shows.
    /// </summary>
    private static SchedulerDefinition Def(string name, int trackId, SchedulerRecurrenceType type, TimeSpan at,
        string? config = null, int? maxDelay = null) => new()
    {
        Name = name, ItemType = SchedulerItemType.Track, TargetId = trackId, RecurrenceType = type,
        RecurrenceConfig = config, StartTime = at, MaxDelayMinutes = maxDelay, IsHardTime = false, Priority = 50, Enabled = true
    };

    [Fact]
    public async Task Daily_and_weekday_events_fire_into_the_on_air_list_and_a_late_one_is_skipped()
    {
        using var host = new SchedulerHost();
        var engine = host.Get<SchedulerEngine>();
        var day = DateTime.Today.AddDays(1);
        // Creating definitions at 08:00 tomorrow leaves that day's 09:00 and 10:00 times ahead to
        // be generated.
        engine.Clock = () => day.AddHours(8);
        var daily = await host.TrackAsync("daily.wav");
        var weekday = await host.TrackAsync("weekday.wav");
        var late = await host.TrackAsync("late.wav");
        // Gives the following day in DayOfWeek numbering, wrapping Saturday (6) round to Sunday
        // (0).
        int otherDay = ((int)day.DayOfWeek + 1) % 7;

        await engine.CreateDefinitionAsync(Def("daily", daily.Id, SchedulerRecurrenceType.Daily, TimeSpan.FromHours(10)));
        var weekdayId = await engine.CreateDefinitionAsync(Def("weekday", weekday.Id, SchedulerRecurrenceType.Weekly,
            TimeSpan.FromHours(10), $"{{\"days\":[{(int)day.DayOfWeek}]}}"));
        var notTodayId = await engine.CreateDefinitionAsync(Def("other day", weekday.Id, SchedulerRecurrenceType.Weekdays,
            TimeSpan.FromHours(10), $"{{\"days\":[{otherDay}]}}"));
        // Due at 09:00 with a five-minute limit, it is an hour late by the 10:00:20 tick and must
        // be skipped.
        var lateId = await engine.CreateDefinitionAsync(Def("late", late.Id, SchedulerRecurrenceType.Daily,
            TimeSpan.FromHours(9), maxDelay: 5));

        engine.Clock = () => day.AddHours(10).AddSeconds(20);
        await engine.RunTickAsync();

        // Only the daily and weekly events go on air, since the Weekdays one is set for tomorrow
        // and the late one is skipped.
        Assert.Equal([daily.Id, weekday.Id], (await host.OnAirItemsAsync()).Select(i => i.TrackId!.Value));
        var occurrences = await host.Get<ISchedulerRepository>().GetUpcomingOccurrencesAsync(day, day.AddDays(2));
        Assert.Equal(SchedulerOccurrenceStatus.Skipped,
            occurrences.Single(o => o.DefinitionId == lateId && o.OccurrenceAt == day.AddHours(9)).Status);
        // In the two-day window the weekly event has only today's 10:00 and the other-day event
        // only tomorrow's 10:00.
        Assert.Equal([day.AddHours(10), day.AddDays(1).AddHours(10)],
            occurrences.Where(o => o.DefinitionId == weekdayId || o.DefinitionId == notTodayId).Select(o => o.OccurrenceAt).Order());
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public async Task Hard_time_event_fades_the_item_on_air_plays_at_once_and_the_list_resumes(bool ownWindow, bool opens)
    {
        using var host = new SchedulerHost();
        var audio = host.Get<IAudioEngine>();
        // Short 200 ms mixing fades and a 500 ms event fade keep the cut well inside the 3000 ms
        // first track.
        audio.ConfigureMixing(crossfadeMs: 200, fadeOutMs: 200, nextFadeMs: 200);
        var engine = host.Get<SchedulerEngine>();
        var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
        audio.TrackStarted += (_, e) => log.Enqueue($"start {e.Item.TrackId}");
        // Only endings that did not complete normally are logged, so "cut" marks the fade-out
        // forced by the event.
        audio.TrackEnded += (_, e) => { if (!e.CompletedNormally) log.Enqueue("cut"); };
        audio.InjectionFinished += (_, _) => log.Enqueue("window done");
        audio.ErrorOccurred += (_, _) => log.Enqueue("error");
        var first = await host.TrackAsync("first.wav", 3000);
        var second = await host.TrackAsync("second.wav", 500);
        var hard = await host.TrackAsync("hard.wav", 500);
        // A file that won't open is skipped, as the list skips one, and the list goes on.
        if (!opens) File.WriteAllText(hard.FilePath, "not audio");
        var playlists = host.Get<IPlaylistRepository>();
        var onAirId = (await playlists.GetOrCreateOnAirPlaylistAsync()).Id;
        foreach (var track in new[] { first, second })
            await playlists.AddItemAsync(new PlaylistItem { PlaylistId = onAirId, ItemType = PlaylistItemType.Track, TrackId = track.Id });
        await host.Get<ISettingsStore>().SetAsync(SchedulerEngine.EventFadeKey, "500");
        var day = DateTime.Today.AddDays(1);
        engine.Clock = () => day.AddHours(8);
        var definition = Def("hard", hard.Id, SchedulerRecurrenceType.Daily, TimeSpan.FromHours(9));
        (definition.IsHardTime, definition.OwnWindow) = (true, ownWindow);
        await engine.CreateDefinitionAsync(definition);
        // Only first and second are queued, so the hard event reaches the audio through the tick
        // alone.
        audio.SetQueue(await host.OnAirItemsAsync());
        await audio.PlayAsync();

        engine.Clock = () => day.AddHours(9);
        await engine.RunTickAsync();
        // Polls up to 100 times at 50 ms until the second track starts, which ends every expected
        // sequence.
        for (int i = 0; i < 100 && !log.Contains($"start {second.Id}"); i++) await Task.Delay(50);

        // An unopenable file logs the cut and an error, then the second track. Otherwise the hard
        // track starts after the cut, with "window done" before the second track only when it has
        // its own window.
        Assert.Equal(!opens ? [$"start {first.Id}", "cut", "error", $"start {second.Id}"]
            : ownWindow ? [$"start {first.Id}", "cut", $"start {hard.Id}", "window done", $"start {second.Id}"]
            : [$"start {first.Id}", "cut", $"start {hard.Id}", $"start {second.Id}"], log);
    }

    [Fact]
    public async Task Events_file_replaces_the_events_and_one_with_a_bad_time_changes_nothing()
    {
        using var host = new SchedulerHost();
        var engine = host.Get<SchedulerEngine>();
        var jingle = await host.TrackAsync("vinheta.wav");
        await engine.CreateDefinitionAsync(Def("vinheta", jingle.Id, SchedulerRecurrenceType.Daily, TimeSpan.FromHours(10)));
        var lists = host.ListCommands();
        var file = Path.Combine(host.Dir, "grade.eventos");
        // The export holds only "vinheta", since "extra" is added afterwards.
        await lists.ExportEventsAsync(file);
        await engine.CreateDefinitionAsync(Def("extra", jingle.Id, SchedulerRecurrenceType.Daily, TimeSpan.FromHours(11)));

        // Importing with replace brings back one definition and drops "extra".
        Assert.Equal(1, await lists.ImportEventsAsync(file, replace: true));
        Assert.Equal(["vinheta"], (await engine.GetDefinitionsAsync()).Select(d => d.Name));

        // Turning the exported time text into words must fail the whole import with
        // FormatException and leave the existing definition in place.
        await File.WriteAllTextAsync(file, (await File.ReadAllTextAsync(file)).Replace("10:00:00", "dez horas"));
        await Assert.ThrowsAsync<FormatException>(() => lists.ImportEventsAsync(file, replace: true));
        Assert.Equal(["vinheta"], (await engine.GetDefinitionsAsync()).Select(d => d.Name));
    }

    [Fact]
    public void Every_recurrence_type_other_code_creates_resolves_to_a_strategy()
    {
        // Loops over every enum value, so a recurrence type without a strategy fails here.
        foreach (var type in Enum.GetValues<SchedulerRecurrenceType>())
            Assert.NotNull(RecurrenceStrategyResolver.Resolve(type));
    }

    /// <summary>
    /// Day numbers follow DayOfWeek, so 1 and 3 are Monday the 7th and Wednesday the 9th. The
    /// 720-minute steps land on 00:00 and 12:00 rather than on the 08:00 start, and 2030-01-09
    /// 12:00 falls after the window's 10:00 end. The Weekdays row adds 14:00 beside 08:00 on
    /// Tuesday the 8th.
    /// </summary>
    [Theory]
    // 2030-01-06 is a Sunday; occurrences are made from 10:00 that day up to three days ahead.
    [InlineData(SchedulerRecurrenceType.Weekly, "{\"days\":[1,3]}", "2030-01-07 08:00,2030-01-09 08:00")]
    [InlineData(SchedulerRecurrenceType.Monthly, "{\"day\":8}", "2030-01-08 08:00")]
    [InlineData(SchedulerRecurrenceType.Date, "{\"date\":\"2030-01-08\"}", "2030-01-08 08:00")]
    [InlineData(SchedulerRecurrenceType.Daily, "{\"intervalMinutes\":720}",
        "2030-01-06 12:00,2030-01-07 00:00,2030-01-07 12:00,2030-01-08 00:00,2030-01-08 12:00,2030-01-09 00:00")]
    [InlineData(SchedulerRecurrenceType.Weekdays, "{\"days\":[2],\"extraHours\":[14]}", "2030-01-08 08:00,2030-01-08 14:00")]
    public async Task Recurrences_read_the_keys_their_writers_write(SchedulerRecurrenceType type, string config, string expected)
    {
        using var host = new SchedulerHost();
        var repository = host.Get<ISchedulerRepository>();
        var now = new DateTime(2030, 1, 6, 10, 0, 0);
        // TargetId 1 is never created as a track here, and only the generated occurrence times are
        // read.
        var id = await repository.AddDefinitionAsync(new SchedulerDefinition
        {
            Name = "r", ItemType = SchedulerItemType.Track, TargetId = 1, RecurrenceType = type,
            RecurrenceConfig = config, StartTime = TimeSpan.FromHours(8), Priority = 50, Enabled = true
        });

        // The generator is given the fixed clock directly, so occurrence times are counted from
        // 2030-01-06 10:00.
        await new OccurrenceGenerator(repository, () => now).RegenerateAsync();

        // Rows of other definitions are filtered out and the times sorted before the string
        // comparison.
        var all = (await repository.GetUpcomingOccurrencesAsync(now, now.AddDays(3)))
            .Where(o => o.DefinitionId == id).Select(o => o.OccurrenceAt).Order();
        Assert.Equal(expected, string.Join(",", all.Select(d => d.ToString("yyyy-MM-dd HH:mm"))));
    }
}
