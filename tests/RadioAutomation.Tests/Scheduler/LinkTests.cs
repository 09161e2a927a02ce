/*
 * Runs the scheduler's outside links end to end, each test on its own SchedulerHost: DTMF rules,
 * timed web-radio relays, satellite windows, the exchange-folder grid bridge, studio request codes
 * and RSS parsing. Every test gets a fresh temporary folder and database, so one test's list or
 * log does not reach another. Playback, list changes and played-log writes happen in the
 * background, so tests wait for them by polling with Until instead of sleeping. PlayOneSongAsync
 * sets up one playing song, which the relay and satellite tests expect back on air once their
 * window ends.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Core.Models.MidiaScheduler;
using RadioAutomation.Data.MidiaScheduler;
using RadioAutomation.Scheduler;
using RadioAutomation.Scheduler.MidiaScheduler;

namespace RadioAutomation.Tests.Scheduler;

public class LinkTests
{
    /// <summary>
    /// Polls up to 100 times, 100 ms apart, so a test waits about ten seconds at most. The final
    /// assertion checks the condition once more, so a timeout fails the test instead of passing
    /// quietly.
    /// </summary>
    private static async Task Until(Func<Task<bool>> condition)
    {
        for (int i = 0; i < 100 && !await condition(); i++) await Task.Delay(100);
        Assert.True(await condition());
    }

    [Fact]
    public async Task Dtmf_digit_sequence_fires_its_rule_after_the_longer_code_completes()
    {
        // Rule "1" is a prefix of rule "12". The test expects typing "12" to run the longer code's
        // PlayFolder action, not SkipNext on the first digit.
        using var host = new SchedulerHost();
        // The list-command service is built by hand and kept alive with using for the whole test.
        using var lists = host.ListCommands();
        var folder = Path.Combine(host.Dir, "apelos");
        host.Wav("apelos/um.wav", 3000);
        host.Wav("apelos/dois.wav", 3000);
        var dtmf = host.Get<DtmfTriggerService>();
        // A zero cooldown means no waiting period applies to the simulated digits.
        await dtmf.SaveAsync(new DtmfConfig
        {
            CooldownSeconds = 0,
            Rules =
            [
                new DtmfRule { Code = "1", Action = DtmfAction.SkipNext },
                new DtmfRule { Code = "12", Action = DtmfAction.PlayFolder, Folder = folder }
            ]
        });

        // Both digits are fed in a single call.
        dtmf.Simulate("12");

        // The folder holds two WAV files, so at least two on-air items means the folder was
        // queued. Assert.All then checks that every item came from that folder.
        await Until(async () => (await host.OnAirItemsAsync()).Count >= 2);
        Assert.All(await host.OnAirItemsAsync(), i => Assert.StartsWith(folder, i.Track!.FilePath));
        Assert.Contains("12 → tocando a pasta apelos", dtmf.LastEvent);
    }

    /// <summary>Stand-in for the web radio: its decoder is Windows-only.</summary>
    private sealed class LocalRelay : IWebRadioService
    {
        public bool IsActive { get; private set; }
        public string? CurrentName { get; private set; }
        public string? CurrentUrl { get; private set; }
        public string? LastError => null;
        public DateTime? PlannedEnd { get; set; }
        public bool DtmfListening { get; set; }
        public float Volume { get; set; } = 1f;
        /// <summary>
        /// Only records the name and URL and reports success. Nothing is fetched, so the engine's
        /// relay path runs with no network stream.
        /// </summary>
        public Task<bool> StartAsync(string url, string name)
        {
            (IsActive, CurrentName, CurrentUrl) = (true, name, url);
            return Task.FromResult(true);
        }
        public void Stop() => IsActive = false;
        /// <summary>
        /// The event accessors are empty, so subscribers are accepted and ignored. The engine never
        /// hears a state change, a drop or a digit from this relay, so the relay window can only
        /// end when its time runs out.
        /// </summary>
        public event EventHandler? StateChanged { add { } remove { } }
        public event EventHandler? Dropped { add { } remove { } }
        public event EventHandler<char>? DtmfDigitDetected { add { } remove { } }
    }

    /// <summary>A 20 s song alone on the on-air list, playing.</summary>
    private static async Task<Track> PlayOneSongAsync(SchedulerHost host, IAudioEngine audio)
    {
        var song = await host.TrackAsync("musica.wav", 20000);
        var playlists = host.Get<IPlaylistRepository>();
        await playlists.AddItemAsync(new PlaylistItem
        {
            PlaylistId = (await playlists.GetOrCreateOnAirPlaylistAsync()).Id, ItemType = RadioAutomation.Core.Enums.PlaylistItemType.Track, TrackId = song.Id
        });
        // The engine's queue is loaded from the stored on-air list, so later checks of
        // OnAir.TrackId compare against that same row.
        audio.SetQueue(await host.OnAirItemsAsync());
        await audio.PlayAsync();
        // Returns only after playback has begun, so callers can check that a relay or satellite
        // stops it.
        await Until(() => Task.FromResult(audio.IsPlaying));
        return song;
    }

    [Fact]
    public async Task A_relay_ends_after_its_time_and_the_list_resumes()
    {
        var relay = new LocalRelay();
        using var host = new SchedulerHost(s => s.AddSingleton<IWebRadioService>(relay));
        var audio = host.Get<IAudioEngine>();
        var engine = host.Get<SchedulerEngine>();
        var song = await PlayOneSongAsync(host, audio);

        // The relay window is one second long.
        Assert.True(await engine.StartRelayNowAsync("Rede", "http://127.0.0.1:9/aovivo", TimeSpan.FromSeconds(1)));
        Assert.True(relay.IsActive);
        await Until(() => Task.FromResult(!audio.IsPlaying));

        // Waits for both conditions together: the relay has stopped and the list is playing again.
        // This way a moment where only one of them holds does not count.
        await Until(() => Task.FromResult(!relay.IsActive && audio.IsPlaying));
        // Resuming puts the same song back on air, not a later item.
        Assert.Equal(song.Id, audio.OnAir?.TrackId);
    }

    [Fact]
    public async Task A_satellite_window_whose_line_never_comes_on_still_gives_the_list_back()
    {
        using var host = new SchedulerHost();
        var audio = host.Get<IAudioEngine>();
        var engine = host.Get<SchedulerEngine>();
        var song = await PlayOneSongAsync(host, audio);
        // The scheduler-signal source has no capture: the line never becomes active.
        host.Get<ILineInputService>().SetDevice("scheduler-relay");

        // The check runs right after this call returns, so the list must already be paused when
        // StartSatelliteNowAsync finishes.
        Assert.True(await engine.StartSatelliteNowAsync(TimeSpan.FromSeconds(1)));
        Assert.False(audio.IsPlaying);

        // The line never reports active, yet playback comes back after the one-second window.
        await Until(() => Task.FromResult(audio.IsPlaying));
        Assert.Equal(song.Id, audio.OnAir?.TrackId);
    }

    [Fact]
    public async Task Bridge_loads_the_grade_from_the_exchange_folder_and_writes_status_and_played_log()
    {
        using var host = new SchedulerHost();
        var bridge = host.Get<MidiaSchedulerBridge>();
        var exchange = host.Get<MsExchangeStore>();
        var folder = Path.Combine(host.Dir, "troca");
        var noon = DateTime.Today.AddHours(12);
        // A fixed clock at noon makes every grid time relative to a known now.
        bridge.Clock = () => noon;
        await bridge.SetExchangeFolderAsync(folder);
        await bridge.SetEnabledAsync(true);
        string a = host.Wav("grade/a.wav", 20000), b = host.Wav("grade/b.wav", 20000), missing = Path.Combine(host.Dir, "grade/x.wav");
        // Start times are offsets in seconds from noon. Each entry declares 2000 ms, even though
        // the files last 20 s.
        MsGradeEntry Entry(int seq, int seconds, string path) => new()
            { Seq = seq, Start = noon.AddSeconds(seconds), FilePath = path, Title = Path.GetFileName(path), DurationMs = 2000 };
        // The grid runs: seq 1 at -3 s and seq 2 at -1 s, both with file a; seq 3 at +1 s with a
        // file that does not exist; seq 4 at +3 s with b; seq 5 at +5 s, a time check with no
        // file; seq 6 one hour later.
        var grade = new MsGradeFile
        {
            Date = DateOnly.FromDateTime(noon),
            Items = [Entry(1, -3, a), Entry(2, -1, a), Entry(3, 1, missing), Entry(4, 3, b),
                new() { Seq = 5, Start = noon.AddSeconds(5), Kind = MsGradeEntryKind.HoraCerta, DurationMs = 1000 }, Entry(6, 3600, b)]
        };
        await exchange.WriteGradeAsync(folder, grade);

        // Three rows are added: seq 2 (a), seq 4 (b) and the time check seq 5. Seq 1, the missing
        // seq 3 and seq 6 an hour ahead are not added. The second field is false here, whereas the
        // autopilot test gets true while the bridge is off or finds nothing.
        Assert.Equal(new MidiaSchedulerTickResult(3, false), await bridge.TickAsync(autoMode: true, fillDue: true));

        var items = await host.OnAirItemsAsync();
        Assert.Equal([a, b, null], items.Select(i => i.Track?.FilePath));
        // The grid's time check has no file: it becomes the studio's own time command.
        Assert.Equal(ListCommandKind.HoraCerta, ListCommandPayload.Parse(items[2].CommandPayload)!.Kind);
        var status = (await exchange.ReadStatusAsync(folder))!;
        // The status file stores the imported revision under the grade date in yyyy-MM-dd form and
        // lists the missing path.
        Assert.Equal(grade.Revision, status.ImportedGrades[grade.Date.ToString("yyyy-MM-dd")]);
        Assert.Equal([missing], status.MissingFiles);
        var audio = host.Get<IAudioEngine>();
        // The first list item is seq 2. Playing it should log seq 2 as played and seq 3 as
        // skipped, so the test waits for two entries.
        await audio.PlayItemNowAsync(items[0].Id);
        await Until(async () => (await exchange.ReadPlayedAsync(folder, grade.Date)).Count == 2);
        // Order() sorts the tuples by seq, so the check does not depend on which entry was written
        // first.
        Assert.Equal([(2, MsPlayedResult.Played), (3, MsPlayedResult.Skipped)],
            (await exchange.ReadPlayedAsync(folder, grade.Date)).Select(p => (p.Seq, p.Result)).Order());
    }

    [Fact]
    public async Task After_a_restart_the_bridge_keeps_the_grid_rows_already_on_air_and_logs_them_when_they_play()
    {
        using var host = new SchedulerHost();
        var exchange = host.Get<MsExchangeStore>();
        var folder = Path.Combine(host.Dir, "troca");
        var noon = DateTime.Today.AddHours(12);
        string a = host.Wav("grade/a.wav", 20000), b = host.Wav("grade/b.wav", 20000);
        MsGradeEntry Entry(int seq, int minute, string path) => new()
            { Seq = seq, Start = noon.AddMinutes(minute), FilePath = path, Title = Path.GetFileName(path), DurationMs = 600000 };
        var grade = new MsGradeFile { Date = DateOnly.FromDateTime(noon), Items = [Entry(1, 1, a), Entry(2, 2, b), Entry(3, 20, a)] };
        await exchange.WriteGradeAsync(folder, grade);
        var before = host.Get<MidiaSchedulerBridge>();
        before.Clock = () => noon;
        await before.SetExchangeFolderAsync(folder);
        await before.SetEnabledAsync(true);
        // At noon the rows at minutes 1 and 2 are added; the row at minute 20 is not.
        Assert.Equal(2, (await before.TickAsync(true, true)).Added);
        // Disposing the first bridge ends it the way a program exit would.
        before.Dispose();

        // The program starts again the same day: a new bridge over the same database.
        var after = ActivatorUtilities.CreateInstance<MidiaSchedulerBridge>(host.Services);
        after.Clock = () => noon.AddMinutes(6);
        // Only one row is added, and the list reads a, b, a. So the rows already on air are
        // recognised, not added again, and only the minute-20 row is new.
        Assert.Equal(1, (await after.TickAsync(true, true)).Added);

        var items = await host.OnAirItemsAsync();
        Assert.Equal([a, b, a], items.Select(i => i.Track?.FilePath));
        // items[1] is seq 2, added by the earlier bridge. The new bridge must still log it with
        // its grid seq when it plays.
        await host.Get<IAudioEngine>().PlayItemNowAsync(items[1].Id);
        await Until(async () => (await exchange.ReadPlayedAsync(folder, grade.Date)).Count > 0);
        Assert.Equal(2, (await exchange.ReadPlayedAsync(folder, grade.Date))[0].Seq);
    }

    [Fact]
    public async Task Without_a_grade_the_autopilot_folder_feeds_the_list_and_without_either_own_programming_stays()
    {
        using var host = new SchedulerHost();
        var bridge = host.Get<MidiaSchedulerBridge>();
        var folder = Path.Combine(host.Dir, "troca");
        await bridge.SetExchangeFolderAsync(folder);
        Assert.Equal(new MidiaSchedulerTickResult(0, true), await bridge.TickAsync(true, true));   // switched off

        await bridge.SetEnabledAsync(true);
        Assert.Equal(new MidiaSchedulerTickResult(0, true), await bridge.TickAsync(true, true));   // nothing in the folder

        host.Wav("emergencia/a.wav", 300000);
        host.Wav("emergencia/b.wav", 300000);
        host.Wav("emergencia/c.wav", 300000);
        // The first emergency folder is never created. The list must be fed from the second one,
        // which holds three five-minute files.
        await host.Get<MsExchangeStore>().WriteAutopilotAsync(folder, new MsAutopilotFile
            { EmergencyFolders = [Path.Combine(host.Dir, "vazia"), Path.Combine(host.Dir, "emergencia")] });
        await bridge.SetExchangeFolderAsync(folder);
        var result = await bridge.TickAsync(true, true);

        // All three emergency files are added, and the second field turns false now that a source
        // feeds the list.
        Assert.Equal(new MidiaSchedulerTickResult(3, false), result);
        Assert.All(await host.OnAirItemsAsync(), i => Assert.StartsWith(Path.Combine(host.Dir, "emergencia"), i.Track!.FilePath));
    }

    /// <summary>
    /// Each refused form makes ParseCode return null: an empty code, the prefix alone, a different
    /// prefix before a payload, a payload that cannot be read, and a payload without the key.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("MRS1.")]
    [InlineData("XYZ1.eyJhcGkiOiJ4Iiwia2V5IjoieSJ9")]
    [InlineData("MRS1.***")]
    [InlineData("MRS1.eyJhcGkiOiJ4In0")]  // {"api":"x"}: no key
    public void Invalid_link_codes_are_refused(string code) => Assert.Null(StudioLinkService.ParseCode(code));

    [Fact]
    public async Task Request_link_code_round_trips_and_requests_are_fetched_from_the_panel()
    {
        // Binding to port 0 lets the system pick a free loopback port. The port is then released
        // and reused for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The key holds ?, >, + and /, so the round trip shows these characters survive MakeCode
        // and ParseCode.
        var sent = new StudioLink($"http://127.0.0.1:{port}/painel.php", "chave?>>+/");

        // The spaces around the code show that ParseCode trims them.
        var link = StudioLinkService.ParseCode(" " + StudioLinkService.MakeCode(sent) + " ");
        Assert.Equal(sent, link);

        // Serves exactly one request. It answers 200 with three items only when the action query
        // and the X-Studio-Key header both match; otherwise it answers 403 with an empty object.
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var ok = ctx.Request.QueryString["action"] == "studio_requests" && ctx.Request.Headers["X-Studio-Key"] == sent.Key;
            var body = Encoding.UTF8.GetBytes(ok
                ? "{\"items\":[{\"id\":7,\"type\":\"music\",\"name\":\"Ana\",\"song\":\"Hino\",\"at\":1700000000},{\"id\":0,\"name\":\"sem id\"},{\"id\":8,\"type\":\"prayer\",\"text\":\"Pela família\"}]}"
                : "{}");
            ctx.Response.StatusCode = ok ? 200 : 403;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        var requests = await StudioLinkService.FetchRequestsAsync(link!);
        await serve;

        // The entry with id 0 is dropped, and the prayer item, which has no song, comes back with
        // an empty string.
        Assert.Equal([(7, "music", "Hino"), (8, "prayer", "")], requests.Select(r => (r.Id, r.Type, r.Song)));
        Assert.True(requests[1].IsPrayer);
    }

    [Fact]
    public void An_rss_file_is_read_into_items_newest_first()
    {
        // A unique temp file name keeps parallel runs apart; the finally block deletes the file.
        var path = Path.Combine(Path.GetTempPath(), $"feed-{Guid.NewGuid():N}.xml");
        // The first description is HTML escaped inside XML, with a doubly escaped ampersand and a
        // script block. The third item has a blank title.
        File.WriteAllText(path, """
            <?xml version="1.0" encoding="utf-8"?>
            <rss version="2.0"><channel><title>Fonte</title>
              <item><title>Antiga</title><link>https://example.org/1</link>
                <description>&lt;p&gt;Primeiro &amp;amp; parágrafo&lt;/p&gt;&lt;script&gt;x()&lt;/script&gt;</description>
                <pubDate>Mon, 01 Jan 2024 10:00:00 GMT</pubDate></item>
              <item><title>Nova</title><link>https://example.org/2</link><description>Nova</description>
                <pubDate>Tue, 02 Jan 2024 10:00:00 GMT</pubDate></item>
              <item><title> </title><description>sem título</description></item>
            </channel></rss>
            """);
        try
        {
            var items = NewsFeedService.ParseRss(File.ReadAllText(path), "Fonte");

            // Items come back newest first by pubDate, and the item with the blank title is
            // dropped.
            Assert.Equal(["Nova", "Antiga"], items.Select(i => i.Title));
            // The summary comes back empty even though the description is the text Nova, the same
            // as the title.
            Assert.Equal("", items[0].Summary);
            // Tags and the script's content are removed, and &amp;amp; ends up as a single &.
            // Source is the name passed to ParseRss.
            Assert.Equal(("Primeiro & parágrafo", "https://example.org/1", "Fonte"), (items[1].Summary, items[1].Link, items[1].Source));
        }
        finally { File.Delete(path); }
    }
}
