/*
 * Maps the HTTP endpoints of the programming app onto the core services, all under /api/v1. Each
 * handler gets its services by parameter injection, checks its input, calls the service and
 * returns JSON or a file. The time-announcement and ad-block settings are not stored as settings.
 * They live as scheduler definitions whose names start with a fixed prefix. Each PUT deletes every
 * definition with that prefix, creates the new set and then calls RegenerateOccurrencesAsync. Each
 * GET works the setting back out from how many definitions carry the prefix. The static helpers at
 * the end filter audio extensions, pick MIME types, build unique upload names, quote CSV fields
 * and count audio files.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Api;

/// Api the programming app's browser talks to, under /api/v1.
public static partial class ProgrammerEndpoints
{
    /// <summary>
    /// Upper bound on the paths /fs/files returns. The query takes one file more than this, so an
    /// oversized folder is detected without listing it fully.
    /// </summary>
    private const int MaxFolderFiles = 5000;
    /// <summary>
    /// Marks the 24 definitions created by PUT /horacerta. The endpoints find their own definitions
    /// only through this ordinal prefix, so changing the text stops them from matching definitions
    /// already stored.
    /// </summary>
    private const string HoraCertaPrefix = "Hora certa antes das ";
    /// <summary>
    /// Marks the interval time-announcement definitions. The text after "Hora certa " differs from
    /// HoraCertaPrefix, so ordinal StartsWith never mixes the two groups.
    /// </summary>
    private const string HoraCertaIntervalPrefix = "Hora certa às ";
    /// <summary>
    /// Marks the ad-block definitions. GET /comerciais works the interval, count and offset back
    /// out of the definitions that carry this prefix.
    /// </summary>
    private const string ComerciaisPrefix = "Comerciais às ";

    /// <summary>
    /// All entries are lower case, and callers lower-case the extension before Contains, so ".MP3"
    /// also counts as audio.
    /// </summary>
    private static readonly string[] AudioExtensions = { ".mp3", ".wav", ".wma", ".aac", ".m4a", ".ogg", ".flac" };

    /// <summary>
    /// Body of PUT /comerciais/intervalo. Minutes is the gap between blocks, Offset is the minute
    /// of the first block after midnight, and Count is the number of ads per block.
    /// </summary>
    public sealed class ComerciaisDto
    {
        public int Minutes { get; set; }
        public int Offset { get; set; }
        /// <summary>
        /// A body without Count gets 4, the same value GET /comerciais reports when no block
        /// exists.
        /// </summary>
        public int Count { get; set; } = 4;
    }

    public sealed class MinutesDto { public int Minutes { get; set; } }

    /// <summary>
    /// Body of PUT /vinheta. Every must be 1 to 20 and is stored in the setting autovinheta.every.
    /// </summary>
    public sealed class VinhetaDto
    {
        public bool Enabled { get; set; }
        public int Every { get; set; } = 1;
    }

    /// <summary>
    /// Body of PUT /lists. A null Name becomes an empty string and null Paths becomes an empty
    /// array before SaveAsync.
    /// </summary>
    public sealed class ListDto
    {
        public int? Id { get; set; }
        public string? Name { get; set; }
        public string[]? Paths { get; set; }
    }

    /// <summary>
    /// One string whose meaning depends on the route: /media/root reads it as a folder path, and
    /// PUT /horacerta reads it as an on/off switch.
    /// </summary>
    public sealed class OpenListDto { public string? Path { get; set; } }

    /// <summary>
    /// mediaDirectory is where uploads are written. It is created on the first upload, so it need
    /// not exist at startup.
    /// </summary>
    public static void MapProgrammerApi(this IEndpointRouteBuilder endpoints, string mediaDirectory)
    {
        var api = endpoints.MapGroup("/api/v1");

        // Returns a fixed app name and whether a PIN has been set.
        api.MapGet("/ping", async (ProgrammerAuth auth) =>
        {
            var hasPin = await auth.HasPinAsync();
            return Results.Ok(new { app = "Mídia Rádio Studio", hasPin });
        });

        // The lockout is checked per RemoteKey before the PIN is tried, so a locked client gets
        // 429 without LoginAsync being called. A null token means a wrong PIN and gives 401. On
        // success the token goes into an HttpOnly, SameSite=Strict cookie that lasts 12 hours for
        // the whole site.
        api.MapPost("/login", async (HttpContext ctx, ProgrammerAuth auth, LoginDto dto) =>
        {
            var key = ProgrammerAuth.RemoteKey(ctx);
            if (auth.IsLockedOut(key))
            {
                return Results.Json(new { error = "Muitas tentativas. Aguarde 5 minutos." }, statusCode: 429);
            }
            var token = await auth.LoginAsync(key, dto.Pin, null);
            if (token is null)
            {
                return Results.Json(new { error = "PIN incorreto." }, statusCode: 401);
            }
            ctx.Response.Cookies.Append(ProgrammerAuth.CookieName, token, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                MaxAge = TimeSpan.FromHours(12),
                Path = "/",
            });
            return Results.Ok(new { ok = true });
        });

        // The token read from the cookie may be null when no cookie was sent. The response is 200
        // either way.
        api.MapPost("/logout", (HttpContext ctx, ProgrammerAuth auth) =>
        {
            auth.Logout(ctx.Request.Cookies[ProgrammerAuth.CookieName]);
            ctx.Response.Cookies.Delete(ProgrammerAuth.CookieName);
            return Results.Ok();
        });

        // Only IsValidPin guards the new PIN; the error text states the 4 to 32 character rule.
        api.MapPost("/pin", async (ProgrammerAuth auth, LoginDto dto) =>
        {
            if (!ProgrammerAuth.IsValidPin(dto.Pin))
            {
                return Results.BadRequest(new { error = "O PIN precisa ter de 4 a 32 caracteres." });
            }
            await auth.SetPinAsync(dto.Pin);
            return Results.Ok(new { ok = true });
        });

        // When nothing is on air, OnAir is null and the null-propagation sets title, artist,
        // position and duration to null instead of throwing. Positions are in milliseconds cast to
        // int, and serverTime is local time.
        api.MapGet("/status", (IAudioEngine engine, IScheduler scheduler) =>
        {
            var now = engine.OnAir;
            return Results.Ok(new
            {
                playing = engine.IsPlaying,
                mode = scheduler.Mode.ToString(),
                title = now?.Title,
                artist = now?.Artist,
                positionMs = (int?)now?.Position.TotalMilliseconds,
                durationMs = (int?)now?.Duration.TotalMilliseconds,
                serverTime = DateTime.Now,
            });
        });

        // Kind is sent as the enum member name, not its number.
        api.MapGet("/categories", async (ICategoryRepository repo) =>
            Results.Ok((await repo.GetAllAsync()).Select(c => new
            {
                id = c.Id,
                name = c.Name,
                kind = c.Kind.ToString(),
                color = c.ColorHex,
            })));

        // limit defaults to 300 and is clamped to 1 to 1000, so limit=5000 returns at most 1000
        // tracks and limit=0 returns at most 1.
        api.MapGet("/tracks", async (ITrackRepository repo, string? q, int? categoryId, int? limit) =>
            Results.Ok((await repo.SearchAsync(q, categoryId, Math.Clamp(limit ?? 300, 1, 1000))).Select(TrackDto)));

        // Gives 404 both for an unknown id and for a track whose file is gone from disk. Range
        // processing answers partial requests, which lets an audio player seek.
        api.MapGet("/tracks/{id:int}/audio", async (int id, ITrackRepository repo) =>
        {
            var track = await repo.GetByIdAsync(id);
            if (track is null || !File.Exists(track.FilePath))
            {
                return Results.NotFound();
            }
            return Results.File(track.FilePath, MimeFor(track.FilePath), enableRangeProcessing: true);
        });

        // The response is 200 whatever id is given; the handler does not check whether the track
        // existed.
        api.MapDelete("/tracks/{id:int}", async (int id, ITrackRepository repo) =>
        {
            await repo.SoftDeleteAsync(id);
            return Results.Ok();
        });

        // Each file is checked by extension, written under a unique name, then imported. The
        // response splits names into added (track objects) and rejected (file names). Files are
        // handled one by one, so a rejected file does not stop the rest.
        api.MapPost("/tracks/upload", async (HttpRequest req, ITrackImportService import, ITrackRepository repo, int? categoryId) =>
        {
            if (!req.HasFormContentType)
            {
                return Results.BadRequest(new { error = "Envie como formulário." });
            }
            var form = await req.ReadFormAsync();
            Directory.CreateDirectory(mediaDirectory);
            var added = new List<object>();
            var rejected = new List<string>();
            foreach (var file in form.Files)
            {
                // GetFileName keeps only the last segment of the name the client sent, so any
                // folder part is dropped before the name is combined with mediaDirectory.
                var name = Path.GetFileName(file.FileName);
                var ext = Path.GetExtension(name).ToLowerInvariant();
                if (!AudioExtensions.Contains(ext))
                {
                    rejected.Add(name);
                    continue;
                }
                // UniquePath picks a name that does not yet exist, so an upload never overwrites
                // an earlier file with the same name.
                var dest = UniquePath(mediaDirectory, name);
                // The stream is disposed before ImportFileAsync runs, so the file is closed and
                // fully written when the import reads it.
                await using (var fs = File.Create(dest))
                {
                    await file.CopyToAsync(fs);
                }
                var track = await import.ImportFileAsync(dest, categoryId);
                // A null from the import removes the copy just written, so a rejected upload
                // leaves no file in the media folder.
                if (track is null)
                {
                    File.Delete(dest);
                    rejected.Add(name);
                }
                else
                {
                    added.Add(TrackDto(track));
                }
            }
            return Results.Ok(new { added, rejected });
        }).DisableAntiforgery();

        // Lookups for the report filters. Deleted clients are left out, campaigns are not
        // filtered, and both lists are sorted by name.
        api.MapGet("/reports/lookups", async (IClientRepository clients, ICampaignRepository campaigns) =>
        {
            var cl = (await clients.GetAllAsync())
                .Where(c => !c.IsDeleted)
                .OrderBy(c => c.Name)
                .Select(c => new { id = c.Id, name = c.Name });
            var cp = (await campaigns.GetAllAsync())
                .OrderBy(c => c.Name)
                .Select(c => new { id = c.Id, name = c.Name, clientId = c.ClientId });
            return Results.Ok(new { clients = cl, campaigns = cp });
        });

        // The report task is passed unawaited; ToJsonAsync awaits it and shapes the result.
        api.MapGet("/reports/plays", async (string? from, string? to, int? clientId, int? campaignId, bool? onlyAds, string? kind, IPlayLogRepository logs, ITrackRepository tracks) =>
            Results.Ok(await ToJsonAsync(BuildAdReportAsync(from, to, clientId, campaignId, ModeOf(kind, onlyAds), logs, tracks))));

        api.MapGet("/reports/plays.csv", async (string? from, string? to, int? clientId, int? campaignId, bool? onlyAds, string? kind, IPlayLogRepository logs, ITrackRepository tracks) =>
        {
            var report = await BuildAdReportAsync(from, to, clientId, campaignId, ModeOf(kind, onlyAds), logs, tracks);
            // Semicolon-separated rows ending in CRLF. Dates and times use the invariant culture
            // with fixed formats, and free-text fields go through Csv for quoting.
            var sb = new StringBuilder("Data;Hora;Titulo;Artista;Cliente;Campanha;DuracaoSegundos;Status\r\n");
            foreach (var entry in report.Entries)
            {
                var fields = new[]
                {
                    entry.PlayedAt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    entry.PlayedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    Csv(entry.TitleSnapshot),
                    Csv(entry.ArtistSnapshot),
                    Csv(entry.ClientName),
                    Csv(entry.CampaignName),
                    entry.DurationMs is int ms ? (ms / 1000).ToString() : "",
                    entry.Status,
                };
                sb.Append(string.Join(';', fields)).Append("\r\n");
            }
            // GetBytes never emits a byte-order mark, so the UTF-8 preamble is prepended by hand
            // before the file is sent.
            var bytes = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
            // The download name carries the local time as yyyyMMdd-HHmm.
            return Results.File(bytes, "text/csv; charset=utf-8", $"relatorio-comerciais-{DateTime.Now:yyyyMMdd-HHmm}.csv");
        });

        api.MapGet("/media", () =>
        {
            // The default folder set is created first, so the counts and paths below refer to
            // folders that exist unless creation failed.
            MediaFolders.EnsureCreated(null);
            var root = MediaFolders.DefaultRoot;
            var folders = MediaFolders.All.Select(f => new
            {
                key = f.Item1,
                label = f.Item2,
                description = f.Item3,
                path = MediaFolders.PathOf(f.Item1, null),
                count = CountAudio(MediaFolders.PathOf(f.Item1, null)),
            });
            // Genres are the immediate subfolders of Musicas, sorted without regard to case. Each
            // genre's count includes its nested subfolders.
            var musicDir = MediaFolders.PathOf("Musicas", null);
            var genreDirs = Directory.Exists(musicDir)
                ? Directory.EnumerateDirectories(musicDir)
                : Enumerable.Empty<string>();
            var genres = genreDirs
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                .Select(d => new { name = Path.GetFileName(d), path = d, count = CountAudio(d) })
                .ToList();
            var drives = new List<object>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // IsReady or the drive properties can throw while a drive is being removed;
                    // that drive is skipped and the rest are still listed.
                    if (drive.IsReady && drive.DriveType == DriveType.Fixed)
                    {
                        // 1073741824 is 1024³ bytes, and integer division floors, so 1.9 GiB free
                        // shows as 1.
                        drives.Add(new { name = drive.Name.TrimEnd('\\'), freeGb = drive.AvailableFreeSpace / 1073741824L });
                    }
                }
                catch (IOException)
                {
                    // drive went away while being queried
                }
            }
            return Results.Ok(new { root, folders, genres, drives });
        });

        // Lists playlist files under the Playlists folder and its subfolders, sorted by path, at
        // most 500. An IO or access error returns the folder path with an empty list instead of an
        // error status.
        api.MapGet("/playlists", () =>
        {
            MediaFolders.EnsureCreated(null);
            var dir = MediaFolders.PathOf("Playlists", null);
            var exts = new[] { ".m3u8", ".m3u", ".lst", ".pls" };
            try
            {
                var files = Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                    .Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant()));
                var items = files
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .Take(500)
                    .Select(f => new { name = Path.GetFileNameWithoutExtension(f), path = f });
                return Results.Ok(new { dir, items });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Results.Ok(new { dir, items = Array.Empty<object>() });
            }
        });

        api.MapPost("/media/root", (OpenListDto dto) =>
        {
            // Surrounding whitespace and double quotes are trimmed from the pasted path. A
            // relative path is refused, so the root is always absolute.
            var root = dto.Path?.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root))
            {
                return Results.BadRequest(new { error = "Informe um caminho completo, como D:\\MidiaRadioStudio\\Midia." });
            }
            // The new root is only saved after EnsureCreated succeeds there, so a failed location
            // leaves the old root in place.
            if (!MediaFolders.EnsureCreated(root))
            {
                return Results.BadRequest(new { error = "Não foi possível criar as pastas nesse local." });
            }
            MediaFolders.SetRoot(root);
            return Results.Ok(new { root });
        });

        api.MapGet("/horacerta", async (IScheduler scheduler) =>
        {
            var defs = await scheduler.GetDefinitionsAsync();
            // The interval is not stored; it comes from the definition count. 96 definitions give
            // 1440/96 = 15, 48 give 30, 24 give 60, and none gives 0.
            var intervalCount = defs.Count(d => d.Name.StartsWith(HoraCertaIntervalPrefix, StringComparison.Ordinal));
            return Results.Ok(new
            {
                enabled = defs.Any(d => d.Name.StartsWith(HoraCertaPrefix, StringComparison.Ordinal)),
                intervalMinutes = intervalCount == 0 ? 0 : 1440 / intervalCount,
            });
        });

        api.MapPut("/horacerta/intervalo", async (MinutesDto dto, IScheduler scheduler) =>
        {
            // Every accepted value divides 1440, so the count-based formula in GET /horacerta
            // gives back the exact interval.
            if (dto.Minutes is not (0 or 15 or 30 or 60))
            {
                return Results.BadRequest(new { error = "Escolha 15, 30 ou 60 minutos (ou 0 para desligar)." });
            }
            var defs = await scheduler.GetDefinitionsAsync();
            // The old interval definitions are deleted first, so repeated PUTs replace the set
            // instead of adding to it; Minutes 0 only deletes.
            foreach (var old in defs.Where(d => d.Name.StartsWith(HoraCertaIntervalPrefix, StringComparison.Ordinal)))
            {
                await scheduler.DeleteDefinitionAsync(old.Id);
            }
            if (dto.Minutes > 0)
            {
                // With 15 minutes this creates 00:00, 00:15, … 23:45, which is 96 definitions.
                for (var minute = 0; minute < 1440; minute += dto.Minutes)
                {
                    // Minute 75 becomes "01:15".
                    var time = $"{minute / 60:00}:{minute % 60:00}";
                    var def = ProgrammerMapping.ToDefinition(new EventDto
                    {
                        Name = HoraCertaIntervalPrefix + time,
                        Kind = "comando",
                        Command = "HoraCerta",
                        Time = time,
                        HardTime = false,
                        MaxDelayMinutes = 3,
                        Priority = 50,
                    });
                    // CreatedAt is set after mapping, so it replaces whatever ToDefinition put
                    // there.
                    def.CreatedAt = DateTime.UtcNow;
                    await scheduler.CreateDefinitionAsync(def);
                }
            }
            // Occurrences are regenerated once, after all deletes and creates, including when the
            // feature was just turned off.
            await scheduler.RegenerateOccurrencesAsync();
            return Results.Ok(new { dto.Minutes });
        });

        api.MapGet("/comerciais", async (IScheduler scheduler) =>
        {
            var defs = (await scheduler.GetDefinitionsAsync())
                .Where(d => d.Name.StartsWith(ComerciaisPrefix, StringComparison.Ordinal))
                .ToList();
            // With no block definitions, the response is "off" with the same defaults a new
            // ComerciaisDto has.
            if (defs.Count == 0)
            {
                return Results.Ok(new { minutes = 0, count = 4, offset = 0 });
            }
            // Offset comes from the earliest block's start time and Count from its payload, with a
            // floor of 1. Interval and offset 5: blocks at 5, 35, … 1415 make 48 definitions, so
            // minutes = 1440/48 = 30. This holds because the offset is below the interval and
            // every allowed interval divides 1440.
            var first = defs.OrderBy(d => d.StartTime).First();
            return Results.Ok(new
            {
                minutes = 1440 / defs.Count,
                count = Math.Max(1, SchedulerCommandPayload.ParseFolder(first.TargetPayload).Item2),
                offset = (int)first.StartTime.TotalMinutes,
            });
        });

        api.MapPut("/comerciais/intervalo", async (ComerciaisDto dto, IScheduler scheduler) =>
        {
            // Every allowed interval divides 1440, which GET /comerciais relies on to rebuild the
            // interval from the count.
            if (dto.Minutes is not (0 or 10 or 15 or 20 or 30 or 60 or 120))
            {
                return Results.BadRequest(new { error = "Escolha 10, 15, 20, 30, 60 ou 120 minutos (ou 0 para desligar)." });
            }
            if (dto.Count is < 1 or > 20)
            {
                return Results.BadRequest(new { error = "Quantos comerciais em sequência: de 1 a 20." });
            }
            // For Minutes 30 the offset must be 0 to 29, so Offset 30 is refused. When Minutes is
            // 0, Math.Max turns the limit into 1, so any Offset of 1 or more is refused.
            if (dto.Minutes > 0 && dto.Offset < 0 || dto.Offset >= Math.Max(1, dto.Minutes))
            {
                return Results.BadRequest(new { error = "O minuto de início precisa ser menor que o intervalo." });
            }
            var defs = await scheduler.GetDefinitionsAsync();
            foreach (var old in defs.Where(d => d.Name.StartsWith(ComerciaisPrefix, StringComparison.Ordinal)))
            {
                await scheduler.DeleteDefinitionAsync(old.Id);
            }
            if (dto.Minutes > 0)
            {
                // The Comerciais folder is resolved once, against the root active at this moment,
                // and the same path goes into every block.
                var folder = MediaFolders.PathOf("Comerciais", null);
                // Blocks start at Offset and step by Minutes until the end of the day. Offset 5
                // and Minutes 20 give 00:05, 00:25, … 23:45.
                for (var minute = dto.Offset; minute < 1440; minute += dto.Minutes)
                {
                    var time = $"{minute / 60:00}:{minute % 60:00}";
                    var def = ProgrammerMapping.ToDefinition(new EventDto
                    {
                        Name = ComerciaisPrefix + time,
                        Kind = "comando",
                        Command = "BlocoDaPasta",
                        Folder = folder,
                        Count = dto.Count,
                        Time = time,
                        HardTime = false,
                        MaxDelayMinutes = Math.Min(10, dto.Minutes - 1),
                        Priority = 90,
                    });
                    def.CreatedAt = DateTime.UtcNow;
                    await scheduler.CreateDefinitionAsync(def);
                }
            }
            await scheduler.RegenerateOccurrencesAsync();
            return Results.Ok(new { dto.Minutes, dto.Count, dto.Offset });
        });

        api.MapGet("/vinheta", async (ISettingsStore settings) =>
        {
            MediaFolders.EnsureCreated(null);
            var candidates = new[] { "Vinhetas_Radio", "Vinhetas" };
            var radio = GetAudioCount(MediaFolders.PathOf("Vinhetas_Radio", null));
            var generic = GetAudioCount(MediaFolders.PathOf("Vinhetas", null));
            // A missing or unparsable setting gives 1, and a stored value is clamped to 1 to 20.
            // Both folder counts cover top-level files only.
            var every = int.TryParse(await settings.GetAsync("autovinheta.every"), out var stored) ? Math.Clamp(stored, 1, 20) : 1;
            // Any value other than "0", including a missing setting, counts as enabled.
            var enabled = await settings.GetAsync("autovinheta.enabled") != "0";
            // The first candidate that holds audio wins, so Vinhetas_Radio is preferred. When both
            // are empty, the Vinhetas_Radio path is reported anyway.
            var active = candidates
                .Select(c => (Name: c, Count: GetAudioCount(MediaFolders.PathOf(c, null))))
                .FirstOrDefault(x => x.Count > 0).Name;
            return Results.Ok(new
            {
                enabled,
                every,
                radioCount = radio,
                genericCount = generic,
                folder = active != null ? MediaFolders.PathOf(active, null) : MediaFolders.PathOf("Vinhetas_Radio", null),
            });
        });

        api.MapPut("/vinheta", async (VinhetaDto dto, ISettingsStore settings) =>
        {
            if (dto.Every is < 1 or > 20)
            {
                return Results.BadRequest(new { error = "Escolha de 1 a 20 músicas." });
            }
            // Values are stored as "1"/"0" and as a decimal string, the same forms GET /vinheta
            // parses back.
            await settings.SetAsync("autovinheta.enabled", dto.Enabled ? "1" : "0");
            await settings.SetAsync("autovinheta.every", dto.Every.ToString());
            return Results.Ok(new { dto.Enabled, dto.Every });
        });

        api.MapPut("/horacerta", async (OpenListDto dto, IScheduler scheduler) =>
        {
            // Only "on" in any case turns the feature on. Any other value, including null, just
            // deletes the existing definitions.
            var on = string.Equals(dto.Path, "on", StringComparison.OrdinalIgnoreCase);
            var defs = await scheduler.GetDefinitionsAsync();
            foreach (var old in defs.Where(d => d.Name.StartsWith(HoraCertaPrefix, StringComparison.Ordinal)))
            {
                await scheduler.DeleteDefinitionAsync(old.Id);
            }
            if (on)
            {
                for (var hour = 0; hour < 24; hour++)
                {
                    // Each announcement runs at :59 of the hour before the one it announces. Hour
                    // 0 gives 23:59 and hour 14 gives 13:59, and the name carries the announced
                    // hour, as in "…14h".
                    var time = $"{(hour + 23) % 24:00}:59";
                    var def = ProgrammerMapping.ToDefinition(new EventDto
                    {
                        Name = $"{HoraCertaPrefix}{hour:00}h",
                        Kind = "comando",
                        Command = "HoraCertaAntes",
                        Time = time,
                        HardTime = true,
                        MaxDelayMinutes = 1,
                        Priority = 10,
                    });
                    def.CreatedAt = DateTime.UtcNow;
                    await scheduler.CreateDefinitionAsync(def);
                }
            }
            await scheduler.RegenerateOccurrencesAsync();
            return Results.Ok(new { on });
        });

        api.MapGet("/fs", (string? path) =>
        {
            try
            {
                // An empty path returns the starting points: the special folders that exist, then
                // the ready drives. path "" and parent null mark this top level.
                if (string.IsNullOrWhiteSpace(path))
                {
                    var roots = new List<object>();
                    var specials = new[]
                    {
                        ("Músicas", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
                        ("Documentos", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
                        ("Área de Trabalho", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
                        ("Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
                    };
                    foreach (var (label, dir) in specials)
                    {
                        // GetFolderPath returns an empty string for a folder the system does not
                        // define; that entry, or a Downloads folder that does not exist, is
                        // skipped.
                        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        {
                            roots.Add(new { name = label, path = dir });
                        }
                    }
                    foreach (var drive in DriveInfo.GetDrives())
                    {
                        try
                        {
                            if (drive.IsReady)
                            {
                                roots.Add(new { name = "Disco " + drive.Name.TrimEnd('\\'), path = drive.Name });
                            }
                        }
                        catch (IOException)
                        {
                            // drive went away while being queried
                        }
                    }
                    return Results.Ok(new { path = "", parent = (string?)null, dirs = roots, files = Array.Empty<object>() });
                }
                // GetFullPath resolves a relative path against the process's current directory and
                // collapses ".." segments before the existence check.
                var full = Path.GetFullPath(path);
                if (!Directory.Exists(full))
                {
                    return Results.BadRequest(new { error = "Pasta não encontrada." });
                }
                // Hidden and system entries are skipped, and entries that cannot be read are
                // ignored instead of failing the whole listing.
                var options = new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
                };
                // Sorting happens before Take, so a large folder returns the first 1000 folders
                // and 3000 files in alphabetical order.
                var dirs = Directory.EnumerateDirectories(full, "*", options)
                    .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                    .Take(1000)
                    .Select(d => new { name = Path.GetFileName(d), path = d })
                    .ToList();
                // Only audio files and .seq lists are shown, and isList tells the client which is
                // which.
                var files = Directory.EnumerateFiles(full, "*", options)
                    .Where(f => IsAudio(f) || f.EndsWith(".seq", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .Take(3000)
                    .Select(f => new { name = Path.GetFileName(f), path = f, isList = f.EndsWith(".seq", StringComparison.OrdinalIgnoreCase) })
                    .ToList();
                return Results.Ok(new
                {
                    path = full,
                    parent = Directory.GetParent(full.TrimEnd('\\', '/'))?.FullName ?? "",
                    dirs,
                    files,
                });
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or UnauthorizedAccessException or IOException)
            {
                return Results.BadRequest(new { error = "Não foi possível abrir essa pasta." });
            }
        });

        // Lists every ready drive of any type, unlike /media, which reports fixed drives only.
        api.MapGet("/fs/drives", () =>
        {
            var drives = new List<object>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.IsReady)
                    {
                        drives.Add(new { name = "Disco " + drive.Name.TrimEnd('\\'), path = drive.Name });
                    }
                }
                catch (IOException)
                {
                    // drive went away while being queried
                }
            }
            return Results.Ok(drives);
        });

        api.MapGet("/fs/files", (string path, bool? recursive) =>
        {
            try
            {
                var full = Path.GetFullPath(path);
                if (!Directory.Exists(full))
                {
                    return Results.BadRequest(new { error = "Pasta não encontrada." });
                }
                var options = new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    RecurseSubdirectories = recursive ?? false,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
                };
                var files = Directory.EnumerateFiles(full, "*", options)
                    .Where(IsAudio)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .Take(MaxFolderFiles + 1)
                    .ToList();
                if (files.Count > MaxFolderFiles)
                {
                    return Results.BadRequest(new { error = $"Pasta com arquivos demais (limite {MaxFolderFiles})." });
                }
                // The response is a plain array of full file paths, sorted without regard to case.
                return Results.Ok(files);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or UnauthorizedAccessException or IOException)
            {
                return Results.BadRequest(new { error = "Não foi possível ler essa pasta." });
            }
        });

        api.MapGet("/lists", async (ISeqListService lists) =>
            Results.Ok((await lists.GetAllAsync()).Select(l => new
            {
                id = l.Id,
                name = l.Name,
                path = l.FilePath,
                position = l.Position,
                count = l.Count,
            })));

        api.MapGet("/lists/{id:int}", async (int id, ISeqListService lists) =>
        {
            var list = await lists.GetAsync(id);
            if (list is null)
            {
                return Results.NotFound();
            }
            // Paths are read only after GetAsync has confirmed the list, so an unknown id gives
            // 404 without reading a file.
            var paths = await lists.ReadPathsAsync(id);
            return Results.Ok(new
            {
                id = list.Id,
                name = list.Name,
                path = list.FilePath,
                position = list.Position,
                paths,
            });
        });

        api.MapPut("/lists", async (ListDto dto, ISeqListService lists) =>
        {
            try
            {
                // An ArgumentException's message is sent to the client as is, while a failed write
                // gives a fixed message. Other exceptions propagate.
                var saved = await lists.SaveAsync(dto.Id, dto.Name ?? string.Empty, dto.Paths ?? Array.Empty<string>());
                return Results.Ok(new { id = saved.Id, name = saved.Name, path = saved.FilePath, count = saved.Count });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (IOException)
            {
                return Results.BadRequest(new { error = "Não foi possível gravar o arquivo da lista." });
            }
        });

        api.MapDelete("/lists/{id:int}", async (int id, ISeqListService lists) =>
        {
            await lists.DeleteAsync(id);
            return Results.Ok();
        });

        api.MapPost("/lists/{id:int}/reset", async (int id, ISeqListService lists) =>
        {
            await lists.ResetPositionAsync(id);
            return Results.Ok();
        });

        api.MapPost("/lists/open", OpenListAsync);

        api.MapGet("/events", async (IScheduler scheduler) =>
            Results.Ok((await scheduler.GetDefinitionsAsync())
                .Where(ProgrammerMapping.IsProgrammerEvent)
                .Select(ProgrammerMapping.ToDto)));

        api.MapPost("/events", async (EventDto dto, IScheduler scheduler) =>
        {
            // Validate returns an error message or null, and the message goes straight to the
            // client.
            var error = ProgrammerMapping.Validate(dto);
            if (error is not null)
            {
                return Results.BadRequest(new { error });
            }
            var def = ProgrammerMapping.ToDefinition(dto);
            // Id is forced to 0 so the store assigns a new id whatever the client sent.
            def.Id = 0;
            def.CreatedAt = DateTime.UtcNow;
            var id = await scheduler.CreateDefinitionAsync(def);
            await scheduler.RegenerateOccurrencesAsync();
            return Results.Ok(new { id });
        });

        api.MapPut("/events/{id:int}", async (int id, EventDto dto, IScheduler scheduler) =>
        {
            var error = ProgrammerMapping.Validate(dto);
            if (error is not null)
            {
                return Results.BadRequest(new { error });
            }
            // The existence check comes before any change, so an unknown id gives 404 and deletes
            // nothing.
            var defs = await scheduler.GetDefinitionsAsync();
            var existing = defs.FirstOrDefault(d => d.Id == id);
            if (existing is null)
            {
                return Results.NotFound();
            }
            // An update is a delete followed by a create, so the event gets a new id, which is
            // returned. The original CreatedAt is carried over.
            await scheduler.DeleteDefinitionAsync(id);
            var def = ProgrammerMapping.ToDefinition(dto);
            def.Id = 0;
            def.CreatedAt = existing.CreatedAt;
            var newId = await scheduler.CreateDefinitionAsync(def);
            await scheduler.RegenerateOccurrencesAsync();
            return Results.Ok(new { id = newId });
        });

        api.MapDelete("/events/{id:int}", async (int id, IScheduler scheduler) =>
        {
            await scheduler.DeleteDefinitionAsync(id);
            return Results.Ok();
        });

        // hours defaults to 48 and is clamped to 1 to 168. Definition may be null, which gives
        // null name and hardTime.
        api.MapGet("/upcoming", async (IScheduler scheduler, int? hours) =>
            Results.Ok((await scheduler.GetUpcomingOccurrencesAsync(Math.Clamp(hours ?? 48, 1, 168))).Select(o => new
            {
                id = o.Id,
                definitionId = o.DefinitionId,
                at = o.OccurrenceAt,
                status = o.Status.ToString(),
                name = o.Definition?.Name,
                hardTime = o.Definition?.IsHardTime,
            })));

        api.MapGet("/clocks", async (IProgrammingRepository repo) =>
            Results.Ok(await repo.GetClocksAsync()));

        // Only the name is checked before the clock is saved.
        api.MapPut("/clocks", async (Clock clock, IProgrammingRepository repo) =>
        {
            if (string.IsNullOrWhiteSpace(clock.Name))
            {
                return Results.BadRequest(new { error = "Dê um nome ao relógio." });
            }
            await repo.SaveClockAsync(clock);
            return Results.Ok(new { clock.Id });
        });

        api.MapDelete("/clocks/{id:int}", async (int id, IProgrammingRepository repo) =>
        {
            await repo.DeleteClockAsync(id);
            return Results.Ok();
        });

        api.MapGet("/programs", async (IProgrammingRepository repo) =>
            Results.Ok(await repo.GetProgramsAsync()));

        api.MapPut("/programs", async (RadioProgram program, IProgrammingRepository repo) =>
        {
            if (string.IsNullOrWhiteSpace(program.Name))
            {
                return Results.BadRequest(new { error = "Dê um nome ao programa." });
            }
            // Hours must satisfy 0 ≤ StartHour < EndHour ≤ 24, so a program cannot cross midnight:
            // 22 to 2 is refused and 22 to 24 is accepted.
            if (program.StartHour < 0 || program.EndHour > 24 || program.StartHour >= program.EndHour)
            {
                return Results.BadRequest(new { error = "Horário inválido." });
            }
            await repo.SaveProgramAsync(program);
            return Results.Ok(new { program.Id });
        });

        api.MapDelete("/programs/{id:int}", async (int id, IProgrammingRepository repo) =>
        {
            await repo.DeleteProgramAsync(id);
            return Results.Ok();
        });

        api.MapGet("/programming", async (IProgrammingService svc) =>
        {
            var autoFill = await svc.GetAutoFillEnabledAsync();
            var defaultClockId = await svc.GetDefaultClockIdAsync();
            return Results.Ok(new { autoFill, defaultClockId });
        });

        api.MapPut("/programming", async (ProgrammingSettingsDto dto, IProgrammingService svc) =>
        {
            await svc.SetAutoFillEnabledAsync(dto.AutoFill);
            // AutoFill is always written, but the default clock only changes when an id is sent; a
            // null leaves it as it was.
            if (dto.DefaultClockId is int clockId)
            {
                await svc.SetDefaultClockIdAsync(clockId);
            }
            return Results.Ok();
        });

        // The preview starts now and spans hours, default 2, clamped to 1 to 24. Durations are
        // cast to int milliseconds.
        api.MapGet("/preview", async (IProgrammingService svc, int? hours) =>
            Results.Ok((await svc.PreviewAsync(DateTime.Now, TimeSpan.FromHours(Math.Clamp(hours ?? 2, 1, 24)))).Select(p => new
            {
                start = p.PlannedStart,
                program = p.ProgramName,
                slot = p.SlotLabel,
                title = p.Title,
                artist = p.Artist,
                durationMs = (int)p.Duration.TotalMilliseconds,
            })));

        api.MapPost("/apply", async (IScheduler scheduler, IProgrammingService svc) =>
        {
            // Occurrences are regenerated before the playlist fill, so the fill sees the current
            // schedule. It covers the next 15 minutes.
            await scheduler.RegenerateOccurrencesAsync();
            var queued = await svc.FillPlaylistAsync(TimeSpan.FromMinutes(15));
            return Results.Ok(new { queued });
        });
    }

    /// <summary>
    /// Shared by the upload-free listings and both counters; the extension is lower-cased, so any
    /// case matches.
    /// </summary>
    private static bool IsAudio(string file) =>
        AudioExtensions.Contains(Path.GetExtension(file).ToLowerInvariant());

    private static async Task<object> ToJsonAsync(Task<AdReport> task)
    {
        // Entries are cut to 1000 in the JSON, but count is taken from the full list, so the
        // client can see how many were left out.
        var report = await task;
        return new
        {
            totals = report.Totals,
            byItem = report.ByItem,
            byDay = report.ByDay,
            truncated = report.Truncated,
            entries = report.Entries.Take(1000).Select(e => new
            {
                playedAt = e.PlayedAt,
                title = e.TitleSnapshot,
                client = e.ClientName,
                campaign = e.CampaignName,
                durationSec = e.DurationMs / 1000,
                status = e.Status,
            }),
            count = report.Entries.Count,
        };
    }

    /// <summary>
    /// An explicit kind of "music", "all" or "ads" wins. Otherwise onlyAds false gives "all", and
    /// null or true gives "ads"; kind "x" with no onlyAds gives "ads".
    /// </summary>
    private static string ModeOf(string? kind, bool? onlyAds) =>
        kind is "music" or "all" or "ads"
            ? kind
            : onlyAds == false ? "all" : "ads";

    /// <summary>
    /// Same shape for /tracks and for the added list of /tracks/upload.
    /// </summary>
    private static object TrackDto(Track t) => new
    {
        id = t.Id,
        title = t.Title,
        artist = t.Artist,
        categoryId = t.CategoryId,
        categoryName = t.CategoryName,
        color = t.CategoryColorHex,
        durationMs = t.DurationMs,
    };

    /// <summary>
    /// .aac and .m4a both map to audio/mp4. Any unlisted extension, including .wma from
    /// AudioExtensions, gets application/octet-stream.
    /// </summary>
    private static string MimeFor(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".flac" => "audio/flac",
            ".aac" or ".m4a" => "audio/mp4",
            _ => "application/octet-stream",
        };

    /// <summary>
    /// Numbering starts at 2 and rises until a free name is found. With "song.mp3" and "song
    /// (2).mp3" present, it returns "song (3).mp3".
    /// </summary>
    private static string UniquePath(string dir, string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        var candidate = Path.Combine(dir, fileName);
        var n = 2;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(dir, $"{name} ({n}){ext}");
            n++;
        }
        return candidate;
    }

    /// Fields holding the separator, a quote or a newline are quoted; quotes are doubled.
    internal static string Csv(string? v)
    {
        // A value like a"b becomes "a""b", and a value holding a semicolon is wrapped in quotes.
        if (v is not null && v.Contains(';') || v is not null && v.Contains('"') || v is not null && v.Contains('\n'))
        {
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }
        // A null value gives an empty field.
        return v ?? "";
    }

    /// Top-level audio files of a directory; 0 if it does not exist or can't be read.
    internal static int GetAudioCount(string dir)
    {
        try
        {
            // EnumerateFiles without options does not recurse. A missing folder throws
            // DirectoryNotFoundException, which is an IOException and lands in the catch.
            return Directory.EnumerateFiles(dir).Count(IsAudio);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0; // missing or unreadable folder counts as empty
        }
    }

    /// A media folder's audio count including subfolders (unlike GetAudioCount,
    /// which only counts the top-level files). 0 if missing/unreadable.
    internal static int CountAudio(string dir)
    {
        try
        {
            // IgnoreInaccessible skips unreadable subfolders during recursion, so one locked
            // subfolder does not reset the whole count to 0.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            return Directory.EnumerateFiles(dir, "*", options).Count(IsAudio);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Totals, ByItem and ByDay are typed as object and passed to the JSON unchanged. Truncated is
    /// sent alongside the entries as given.
    /// </summary>
    private sealed record AdReport(
        IReadOnlyList<PlayLogEntry> Entries,
        object Totals,
        object ByItem,
        object ByDay,
        bool Truncated);
}
