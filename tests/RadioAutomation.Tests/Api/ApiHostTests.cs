/*
 * Integration tests that register the program's data, audio, scheduler and API services in a fresh
 * container with all files under a temporary folder. They start ApiHostService on a free loopback
 * port and drive it over HTTP and a WebSocket. Each test checks the answers and, through the same
 * provider, the repositories and engines behind them, covering login, scheduling, media, reports,
 * lists and tablet control. InitializeAsync builds and starts everything before a test;
 * DisposeAsync stops the host, releases SQLite connections and deletes the folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Api;
using RadioAutomation.Audio;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Data;
using RadioAutomation.Scheduler;

namespace RadioAutomation.Tests.Api;

/// <summary>
/// Starts ApiHostService from the provider the program's registrations build, on a free port of
/// 127.0.0.1, and talks to it over HTTP and WebSocket.
/// </summary>
public sealed class ApiHostTests : IAsyncLifetime
{
    /// <summary>
    /// A new folder per test instance, so database, media and lists never carry over between tests.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ra-api-" + Guid.NewGuid().ToString("N"));
    private ServiceProvider _provider = null!;
    private ApiHostService _api = null!;
    private HttpClient _http = null!;
    private int _port;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_dir);
        // The tablet database of the inner host follows the program's data folder.
        Environment.SetEnvironmentVariable("RADIOAUTOMATION_DATA_DIR", _dir);
        // Binding to port 0 lets the system choose a free port. The listener stops at once so the
        // API host can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddRadioAutomationData(Path.Combine(_dir, "radioautomation.db"), Path.Combine(_dir, "covers"), Path.Combine(_dir, "backups"));
        services.AddRadioAutomationAudio();
        services.AddRadioAutomationScheduler();
        // The API gets the chosen port and a media folder inside the test folder, where uploads
        // are stored.
        services.AddRadioAutomationApi(_port, Path.Combine(_dir, "media"));
        // As App.xaml.cs registers it: no part does.
        services.AddSingleton<IListCommandService>(sp => new ListCommandService(sp.GetRequiredService<IAudioEngine>(),
            sp.GetRequiredService<IPlaylistRepository>(), sp.GetRequiredService<ITrackRepository>(), sp.GetRequiredService<ITrackImportService>(),
            sp.GetRequiredService<ISettingsStore>(), sp.GetRequiredService<ISeqListService>(), sp.GetRequiredService<ILineInputService>(),
            sp.GetRequiredService<SchedulerEngine>(), Path.Combine(_dir, "comandos")) { PlayLogs = sp.GetRequiredService<IPlayLogRepository>() });
        // Built after every registration, including ListCommandService, which receives a
        // "comandos" folder inside the test folder and the play-log repository through PlayLogs.
        _provider = services.BuildServiceProvider();

        _api = _provider.GetRequiredService<ApiHostService>();
        await _api.StartAsync(CancellationToken.None);
        // A host that failed to start reports it in StartError, so setup fails here instead of in
        // every request.
        Assert.Null(_api.StartError);
        // The cookie container keeps the session cookie from a successful login for later
        // requests.
        _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{_port}"),
        };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _api.StopAsync(CancellationToken.None);
        await _provider.DisposeAsync();
        // Pooled SQLite connections keep the database file open; clearing them lets the folder be
        // deleted.
        SqliteConnection.ClearAllPools();
        // A folder that cannot be deleted is left behind instead of failing the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Ping_then_pin_login_refuses_wrong_pins_and_locks_out_after_five()
    {
        var ping = await _http.GetFromJsonAsync<JsonElement>("/api/v1/ping");
        Assert.False(ping.GetProperty("hasPin").GetBoolean());
        // No PIN yet: this machine gets in without a session.
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync("/api/v1/status")).StatusCode);
        // Once a PIN is set, /api/v1 requires a session even from this machine.
        Assert.Equal(HttpStatusCode.OK, (await _http.PostAsJsonAsync("/api/v1/pin", new { pin = "4321" })).StatusCode);

        Assert.Equal(HttpStatusCode.Unauthorized, (await _http.GetAsync("/api/v1/status")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync("/api/status")).StatusCode); // legacy /api stays open locally
        // A wrong PIN gets 401. The right one opens a session, and the cookie container carries it
        // into the next status request.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("0000")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Login("4321")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync("/api/v1/status")).StatusCode);

        // After these five failures, even the correct PIN is answered with 429.
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await Login("9999")).StatusCode);
        Assert.Equal((HttpStatusCode)429, (await Login("4321")).StatusCode);
    }

    [Fact]
    public async Task Programador_page_is_served_beside_the_executable()
    {
        // The page must load app.js, and the script must build its request paths under /api/v1.
        var page = await _http.GetStringAsync("/programador/");
        Assert.Contains("<script src=\"app.js\">", page);
        var script = await _http.GetStringAsync("/programador/app.js");
        Assert.Contains("'/api/v1' + path", script);
    }

    [Fact]
    public async Task Event_created_through_events_comes_back_in_upcoming()
    {
        // Two hours ahead in local time as HH:mm. The 48-hour window below still holds the
        // occurrence when that time falls after midnight.
        var time = DateTime.Now.AddHours(2).ToString("HH:mm");
        var created = await _http.PostAsJsonAsync("/api/v1/events",
            new { name = "Hora certa teste", kind = "comando", command = "HoraCerta", time, extraHours = new[] { 3 } });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // The id from the creation response identifies the event in both listings.
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt32();

        var events = await _http.GetFromJsonAsync<JsonElement>("/api/v1/events");
        var dto = events.EnumerateArray().Single(e => e.GetProperty("id").GetInt32() == id);
        Assert.Equal("comando", dto.GetProperty("kind").GetString());
        Assert.Equal(time, dto.GetProperty("time").GetString());
        Assert.Equal(3, dto.GetProperty("extraHours")[0].GetInt32());

        // Upcoming occurrences point back to their event through definitionId.
        var upcoming = await _http.GetFromJsonAsync<JsonElement>("/api/v1/upcoming?hours=48");
        Assert.Contains(upcoming.EnumerateArray(), o => o.GetProperty("definitionId").GetInt32() == id);
    }

    [Fact]
    public async Task Ad_blocks_read_back_with_folder_and_count()
    {
        // One block every 30 minutes, offset by 5, with three spots each.
        var put = await _http.PutAsJsonAsync("/api/v1/comerciais/intervalo", new { minutes = 30, offset = 5, count = 3 });
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);

        var back = await _http.GetFromJsonAsync<JsonElement>("/api/v1/comerciais");
        Assert.Equal(30, back.GetProperty("minutes").GetInt32());
        Assert.Equal(3, back.GetProperty("count").GetInt32());
        Assert.Equal(5, back.GetProperty("offset").GetInt32());

        // The scheduler runs them as its folder block, from the Comerciais folder.
        var defs = (await _provider.GetRequiredService<IScheduler>().GetDefinitionsAsync())
            .Where(d => d.Name.StartsWith("Comerciais às ", StringComparison.Ordinal)).ToList();
        // Thirty-minute blocks give 24 × 60 / 30 = 48 definitions, found by their name prefix.
        Assert.Equal(48, defs.Count);
        Assert.All(defs, d =>
        {
            // Each one is a SeqList command whose payload names the Comerciais media folder.
            Assert.Equal(SchedulerCommand.SeqList, SchedulerCommandPayload.Parse(d.TargetPayload).Command);
            Assert.Equal(MediaFolders.PathOf("Comerciais", null), SchedulerCommandPayload.ParseFolder(d.TargetPayload).Folder);
        });
    }

    [Fact]
    public async Task Uploaded_track_is_found_in_library_search()
    {
        // A WAV and a text file in the same "files" field; only the audio is expected to be
        // accepted.
        using var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(Wav(1)), "files", "Chamada Upload.wav" },
            { new ByteArrayContent(new byte[] { 1, 2, 3 }), "files", "notas.txt" },
        };
        var upload = await (await _http.PostAsync("/api/v1/tracks/upload", form)).Content.ReadFromJsonAsync<JsonElement>();
        // The rejected list names the text file, and the WAV is stored in the media folder under
        // its own name.
        Assert.Single(upload.GetProperty("added").EnumerateArray());
        Assert.Equal("notas.txt", upload.GetProperty("rejected")[0].GetString());
        Assert.True(File.Exists(Path.Combine(_dir, "media", "Chamada Upload.wav")));

        // The title comes from the file name without its extension, and searching for "Upload"
        // returns only that track.
        var found = await _http.GetFromJsonAsync<JsonElement>("/api/v1/tracks?q=Upload");
        Assert.Equal("Chamada Upload", found.EnumerateArray().Single().GetProperty("title").GetString());
    }

    [Fact]
    public async Task Status_reports_the_engine_and_follows_duck()
    {
        var engine = _provider.GetRequiredService<IAudioEngine>();
        var scheduler = _provider.GetRequiredService<IScheduler>();
        // Ducks to 0.3 through the legacy route.
        Assert.Equal(HttpStatusCode.OK, (await _http.PostAsync("/api/duck?targetVolume=0.3", null)).StatusCode);

        var status = await _http.GetFromJsonAsync<JsonElement>("/api/status");
        // The status must match the engine and scheduler values read directly from the provider.
        Assert.Equal(engine.IsPlaying, status.GetProperty("isPlaying").GetBoolean());
        Assert.Equal(scheduler.Mode.ToString(), status.GetProperty("mode").GetString());
        Assert.True(status.GetProperty("isDucked").GetBoolean());

        // DELETE releases the duck, after which status reports it off.
        await _http.DeleteAsync("/api/duck");
        Assert.False((await _http.GetFromJsonAsync<JsonElement>("/api/status")).GetProperty("isDucked").GetBoolean());
    }

    [Fact]
    public async Task Remote_playlist_replaces_the_on_air_list_and_plays()
    {
        var wav = Path.Combine(_dir, "remota.wav");
        await File.WriteAllBytesAsync(wav, Wav(5));
        var track = await _provider.GetRequiredService<ITrackImportService>().ImportFileAsync(wav);

        // First body: PascalCase names and the item type as its numeric enum value.
        var body = new StringContent($"[{{\"ItemType\":{(int)PlaylistItemType.Track},\"TrackId\":{track!.Id}}}]", Encoding.UTF8, "application/json");
        Assert.Equal(HttpStatusCode.OK, (await _http.PostAsync("/api/playlist", body)).StatusCode);
        // The API's own camelCase names and enum names are read too; this list replaces the first.
        body = new StringContent($"[{{\"itemType\":\"Track\",\"trackId\":{track.Id}}}]", Encoding.UTF8, "application/json");
        Assert.Equal(HttpStatusCode.OK, (await _http.PostAsync("/api/playlist", body)).StatusCode);

        var engine = _provider.GetRequiredService<IAudioEngine>();
        // The single track of the replacing list is expected on air, titled after its file name.
        await engine.PlayAsync();
        Assert.Equal("remota", engine.OnAir?.Title);
        // Awaiting the stop lets its fade finish before the host is torn down.
        await engine.StopAsync();
    }

    [Fact]
    public async Task Report_keeps_ads_apart_from_music()
    {
        var logs = _provider.GetRequiredService<IPlayLogRepository>();
        // ClientId and ClientName mark this entry as an ad. The other entry has neither and counts
        // as music.
        await logs.AddAsync(new PlayLogEntry { PlayedAt = DateTime.Now, TitleSnapshot = "Loja A", ClientId = 7, ClientName = "Loja", DurationMs = 30000 });
        await logs.AddAsync(new PlayLogEntry { PlayedAt = DateTime.Now, TitleSnapshot = "Canção", DurationMs = 180000 });

        async Task<JsonElement> Report(string kind) =>
            await _http.GetFromJsonAsync<JsonElement>($"/api/v1/reports/plays?kind={kind}");
        var ads = await Report("ads");
        Assert.Equal("Loja A", ads.GetProperty("entries").EnumerateArray().Single().GetProperty("title").GetString());
        // 30000 ms is reported as 30 seconds.
        Assert.Equal(30, ads.GetProperty("totals").GetProperty("durationSec").GetInt32());
        Assert.Equal("Canção", (await Report("music")).GetProperty("entries")[0].GetProperty("title").GetString());
        Assert.Equal(2, (await Report("all")).GetProperty("count").GetInt32());

        var csv = await _http.GetStringAsync("/api/v1/reports/plays.csv?kind=ads");
        // The CSV separates fields with semicolons. The ad row carries the title, client name, the
        // 30-second duration and its status text.
        Assert.Contains(";Loja A;;Loja;;30;tocado", csv);
    }

    [Fact]
    public async Task An_ansi_list_file_opens_into_the_on_air_list_with_its_accented_names_and_commands()
    {
        // The list and its audio file have accented names, so both must survive the ANSI encoding.
        var song = Path.Combine(_dir, "lista", "canção.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(song)!);
        await File.WriteAllBytesAsync(song, Wav(1));
        var m3u = Path.Combine(_dir, "lista", "manhã.m3u");
        // As the main window saves a list whose names fit in ANSI (1252).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // A command line in the list's comment syntax, built by ListCommandPayload.
        var command = "#MRS-CMD:" + ListCommandPayload.Build(new ListCommand(ListCommandKind.HoraCerta));
        // GetEncoding(1252) needs the provider registered above. The last entry names a file that
        // does not exist.
        await File.WriteAllLinesAsync(m3u, ["#EXTM3U", command, "#EXTINF:1,Canção", "canção.wav", "faltando.txt"], Encoding.GetEncoding(1252));

        var open = await _http.PostAsJsonAsync("/api/v1/lists/open", new { path = m3u });
        // Two items are expected: the command and the song. The missing entry is not counted.
        Assert.Equal(2, (await open.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("count").GetInt32());

        var playlists = _provider.GetRequiredService<IPlaylistRepository>();
        var items = await playlists.GetItemsAsync((await playlists.GetOrCreateOnAirPlaylistAsync()).Id);
        Assert.Equal(ListCommandKind.HoraCerta, ListCommandPayload.Parse(items[0].CommandPayload)?.Kind);
        // The command item has no track, so its title is null; the song follows with its accented
        // title.
        Assert.Equal([null, "canção"], items.Select(i => i.Track?.Title));
    }

    [Fact]
    public async Task Tablet_pairs_triggers_a_cart_and_moves_the_master()
    {
        // The code grants triggering and mixing, and both are used later over the socket.
        var generated = await _http.PostAsJsonAsync("/api/v1/pad/pairing/generate",
            new { profileId = "default", permissions = new { canTrigger = true, canMix = true } });
        var code = (await generated.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("pairingCode").GetProperty("code").GetString();
        var paired = await _http.PostAsJsonAsync("/api/v1/pad/pairing/exchange", new { code, deviceName = "Tablet", deviceModel = "T1" });
        // Exchanging the code pairs the device and returns the token the WebSocket authenticates
        // with.
        var token = (await paired.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();

        // A 10-second cart, so it is still playing when IsPlaying is checked.
        var wav = Path.Combine(_dir, "cart.wav");
        await File.WriteAllBytesAsync(wav, Wav(10));
        var track = await _provider.GetRequiredService<ITrackImportService>().ImportFileAsync(wav);
        var carts = _provider.GetRequiredService<ICartRepository>();
        var bankId = await carts.AddBankAsync(new CartBank { Name = "Tablet" });
        await carts.UpsertCartAsync(new Cart { BankId = bankId, SlotNumber = 1, Name = "Vinheta", TrackId = track!.Id });
        var cartId = (await carts.GetCartsByBankAsync(bankId)).Single().Id;
        // Binds button b1 of bank principal in the default profile to play the cart.
        var bound = await _http.PutAsJsonAsync("/api/v1/pad/profile/default/bank/principal/button/b1",
            new { label = "Vinheta", actionType = "PlayCart", targetId = cartId });
        Assert.Equal(HttpStatusCode.OK, bound.StatusCode);

        // The token goes in the query string, escaped.
        var socketUri = new Uri($"ws://127.0.0.1:{_port}/pad/ws?token={Uri.EscapeDataString(token!)}");
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(socketUri, CancellationToken.None);
        // Receive skips any other messages until a SNAPSHOT arrives, which must hold the bound
        // button and a channel whose sourceRef is master.
        var snapshot = (await Receive(ws, "SNAPSHOT")).GetProperty("payload");
        Assert.Equal("b1", snapshot.GetProperty("banks")[0].GetProperty("buttons")[0].GetProperty("buttonId").GetString());
        Assert.Contains(snapshot.GetProperty("channels").EnumerateArray(), c => c.GetProperty("sourceRef").GetString() == "master");
        // GET_STATE answers with a fresh snapshot of the profile.
        await Send(ws, new { type = "GET_STATE" });
        Assert.Equal("default", (await Receive(ws, "SNAPSHOT")).GetProperty("payload").GetProperty("profileId").GetString());

        await Send(ws, new { type = "TRIGGER_BUTTON", profileId = "default", bankId = "principal", buttonId = "b1" });
        // Button state changes are read until one says confirmed; earlier states are skipped.
        while ((await Receive(ws, "BUTTON_STATE_CHANGED")).GetProperty("payload").GetProperty("state").GetString() != "confirmed") { }
        Assert.True(_provider.GetRequiredService<ICartPlaybackController>().IsPlaying(cartId));

        // The tablet reconnects before its first connection ends; the newer one keeps the broadcasts.
        using var again = new ClientWebSocket();
        await again.ConnectAsync(socketUri, CancellationToken.None);
        await Receive(again, "SNAPSHOT");
        // Closing the older socket after the newer one connected must leave the newer one
        // receiving, as the MIXER_CHANGED read below checks.
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        // The test expects channel ch8 to drive the engine's master volume.
        await Send(again, new { type = "SET_CHANNEL_VOLUME", profileId = "default", channelId = "ch8", channelPayload = new { volume = 0.4 } });
        await Receive(again, "MIXER_CHANGED");
        // Compared to three decimal places because the volume is a float.
        Assert.Equal(0.4f, _provider.GetRequiredService<IAudioEngine>().MasterVolume, 3);
    }

    private Task<HttpResponseMessage> Login(string pin) => _http.PostAsJsonAsync("/api/v1/login", new { pin });

    private static Task Send(ClientWebSocket ws, object command)
    {
        var json = JsonSerializer.SerializeToNode(command)!.AsObject();
        // Every command carries the current time as Unix milliseconds in timestampMs.
        json["timestampMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return ws.SendAsync(Encoding.UTF8.GetBytes(json.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    /// Reads messages until one of the given type arrives; an ERROR fails the test.
    private static async Task<JsonElement> Receive(ClientWebSocket ws, string type)
    {
        // One ten-second token bounds the whole wait, so a missing message fails the test instead
        // of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // 64 KiB per receive. A longer message arrives in several frames, which are joined until
        // EndOfMessage.
        var buffer = new byte[1 << 16];
        while (true)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, timeout.Token);
                ms.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            var message = JsonDocument.Parse(ms.ToArray()).RootElement;
            var got = message.GetProperty("type").GetString();
            // Any ERROR message fails the test with its content as the message.
            Assert.False(got == "ERROR", message.ToString());
            if (got == type) return message;
        }
    }

    /// 16-bit mono PCM at 44.1 kHz with a 440 Hz tone.
    private static byte[] Wav(int seconds)
    {
        const int rate = 44100;
        // One second gives 44100 samples and 88200 data bytes, two per sample.
        var samples = rate * seconds;
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size is the 36 header bytes after it plus the data: 88236 for one second.
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVE"u8);
        // A 16-byte format chunk: PCM (1), one channel, the sample rate, a byte rate of rate × 2,
        // block align 2 and 16 bits per sample.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples * 2);
        // An amplitude of 8000 stays well inside the 16-bit range.
        for (var i = 0; i < samples; i++) w.Write((short)(Math.Sin(2 * Math.PI * 440 * i / rate) * 8000));
        w.Flush();
        return ms.ToArray();
    }
}
