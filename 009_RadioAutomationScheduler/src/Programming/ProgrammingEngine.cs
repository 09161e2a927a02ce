using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Scheduler.Programming;

/// <summary>
/// Programming engine.
///
/// Each grid hour is filled, at the moment it enters the window, from the clock
/// of the program that covers it — or, when no program covers that hour, from the
/// configured default clock. Slots are walked round-robin from (clock, hour) to
/// avoid monotony; category slots rotate least-recently-played tracks and skip
/// artists heard recently; folder slots pick a random audio file, avoiding the
/// files that folder handed out recently. Filling stops at "Automação mínima",
/// which repeats the base category or a random library folder.
/// </summary>
public sealed class ProgrammingEngine : IProgrammingService
{
    /// <summary>
    /// Extensions are compared after ToLowerInvariant, so every entry here must stay lower case.
    /// </summary>
    private static readonly string[] AudioExtensions = new string[] { ".mp3", ".wav", ".wma", ".flac", ".ogg", ".m4a", ".aac" };

    // A playlist item must always advance the simulated clock.
    private static readonly TimeSpan MinimumItemLength = TimeSpan.FromSeconds(5);

    // Settings keys.
    private const string AutoFillKey = "programming.autofill";
    public const string AutoFillSuspendedKey = "programming.autofill_suspended";
    private const string DefaultClockKey = "programming.default_clock_id";

    private readonly IProgrammingRepository _repository;
    private readonly ITrackRepository _trackRepository;
    private readonly ITrackImportService _trackImportService;
    private readonly IPlaylistRepository _playlistRepository;
    private readonly ISettingsStore _settingsStore;
    private readonly IAudioEngine _audioEngine;
    private readonly ITemperatureService _temperature;
    private readonly ICategoryRepository _categories;
    private readonly RotationState _state = new();

    // Serializes fills: the MainViewModel ticker, InitializeAsync and the
    // autofill toggle can all trigger one; an interleaved append would count
    // from a snapshot that does not know about the other fill's items.
    private readonly SemaphoreSlim _fillLock = new(1, 1);
    private readonly Random _random = new();

    public ProgrammingEngine(
        IProgrammingRepository repository,
        ITrackRepository trackRepository,
        ITrackImportService trackImportService,
        IPlaylistRepository playlistRepository,
        ISettingsStore settingsStore,
        IAudioEngine audioEngine,
        ITemperatureService? temperature = null,
        ICategoryRepository? categories = null)
    {
        // The temperature and category services are optional and may be null. PickTemperatureAsync
        // and the exclusion lookup check for that before use.
        _temperature = temperature!;
        _categories = categories!;
        _repository = repository;
        _trackRepository = trackRepository;
        _trackImportService = trackImportService;
        _playlistRepository = playlistRepository;
        _settingsStore = settingsStore;
        _audioEngine = audioEngine;
    }

    // ---------------------------------------------------------------- settings

    public async Task<bool> GetAutoFillEnabledAsync()
        => await _settingsStore.GetAsync(AutoFillKey) == "1";

    /// <summary>
    /// Only "1" reads back as enabled, so any other stored value means disabled.
    /// </summary>
    public Task SetAutoFillEnabledAsync(bool enabled)
        => _settingsStore.SetAsync(AutoFillKey, enabled ? "1" : "0");

    /// <summary>
    /// A missing or non-numeric setting reads as no default clock.
    /// </summary>
    public async Task<int?> GetDefaultClockIdAsync()
        => int.TryParse(await _settingsStore.GetAsync(DefaultClockKey), out var id) ? id : null;

    public Task SetDefaultClockIdAsync(int clockId)
        => _settingsStore.SetAsync(DefaultClockKey, clockId.ToString());

    /// <summary>Program of the official grid in force at the given moment.</summary>
    public async Task<RadioProgram?> GetProgramAtAsync(DateTime when)
        => FindProgram(await _repository.GetProgramsAsync(), when);

    /// <summary>
    /// When several programs cover the hour, the one starting latest wins. A tie on start hour goes
    /// to the highest Id.
    /// </summary>
    private static RadioProgram? FindProgram(IReadOnlyList<RadioProgram> programs, DateTime when)
        => programs
            .Where(p => p.CoversHour(when.DayOfWeek, when.Hour))
            .OrderByDescending(p => p.StartHour)
            .ThenByDescending(p => p.Id)
            .FirstOrDefault();

    // -------------------------------------------------------------- read model

    /// <summary>
    /// Builds the programming the planner would produce from `from` for the
    /// given span, without touching the playlist.
    /// </summary>
    public async Task<IReadOnlyList<PlannedItem>> PreviewAsync(DateTime from, TimeSpan span)
    {
        var context = await LoadContextAsync();
        await SeedFromPlaylistAsync();
        // The preview works on a copy of the rotation state, so previewing never changes what the
        // live fill will pick next.
        var state = _state.Clone();
        var result = new List<PlannedItem>();

        var cursor = from;
        var misses = 0;
        // The 2000-item cap bounds a very long span or a run of very short items.
        while (cursor < from + span && result.Count < 2000)
        {
            var item = await PlanNextAsync(context, state, cursor);
            result.Add(item);
            if (item.Track is null)
            {
                // Four consecutive empty results end the preview. A single gap only skips ahead
                // one hour.
                if (++misses > 3)
                {
                    // Nothing playable for several consecutive slots before this
                    // one: stop rather than spinning the whole span.
                    break;
                }

                // Hour window changed but no content: move on and retry.
                cursor = cursor.Date.AddHours(cursor.Hour + 1);
                continue;
            }

            misses = 0;
            // Max with MinimumItemLength means a zero-length track still moves the cursor by at
            // least 5 s, so the loop always progresses.
            cursor += Max(item.Duration, MinimumItemLength);
        }

        return result;
    }

    private async Task<PlanContext> LoadContextAsync()
    {
        var clocks = await _repository.GetClocksAsync();
        var programs = await _repository.GetProgramsAsync();
        var clocksById = clocks.ToDictionary(c => c.Id);
        var defaultClockId = await GetDefaultClockIdAsync();
        return new PlanContext(programs, clocksById, defaultClockId);
    }

    /// <summary>
    /// Keeps the pending part of the playlist programmed at least
    /// <paramref name="minimumAhead"/> beyond what is already committed.
    /// The commitment includes the remainder of the track that
    /// is on the air, because new items only start after it ends. It
    /// does nothing while an "Automação mínima" marker is pending and honors the
    /// temporary suspension. Returns how many planned items were appended this pass.
    /// </summary>
    public async Task<int> FillPlaylistAsync(TimeSpan minimumAhead)
    {
        // This is checked before taking the lock, so a suspended pass returns 0 without waiting
        // behind a running fill.
        if (await _settingsStore.GetAsync(AutoFillSuspendedKey) == "1")
        {
            return 0;
        }

        // Every return after this point, including the early pause return, goes through finally,
        // so the lock is always released.
        await _fillLock.WaitAsync();
        try
        {
            // Automação mínima pause marker: manual insertions further
            // down the list must not stop the filling by themselves.
            var playlist = await _playlistRepository.GetOrCreateOnAirPlaylistAsync();
            var autoVinhetas = ListCommandService.PickVinhetasFolder(null);
            var pending = await _playlistRepository.GetItemsAsync(playlist.Id);
            // Filling pauses only for a repeating Path command with no PlannedStart, meaning it
            // was not inserted by this planner. Its path must also differ from the automatic
            // vinhetas folder. Commands that play once, and planner-made commands, never pause
            // filling.
            if (pending.Any(i => i.ItemType == PlaylistItemType.Command
                && !i.PlannedStart.HasValue
                && ListCommandPayload.Parse(i.CommandPayload) is { Kind: ListCommandKind.Path, Once: false } panic
                && !string.Equals(panic.Path, autoVinhetas, StringComparison.OrdinalIgnoreCase)))
            {
                return 0;
            }

            await SeedFromPlaylistAsync();
            var context = await LoadContextAsync();

            var pendingItems = await _playlistRepository.GetItemsAsync(playlist.Id);
            // Only Pending items count toward the commitment, so items already played or in
            // another state add no time.
            var committed = pendingItems
                .Where(i => i.Status == PlaylistItemStatus.Pending)
                .Aggregate(TimeSpan.Zero, (sum, i) => sum + Duration(i));
            var onAir = _audioEngine.OnAir;
            if (onAir is not null)
            {
                // The track on the air adds its remaining time, because anything appended now
                // starts only after it ends.
                committed += onAir.Remaining;
            }

            // Explicit exclusions: tracks whose Categoria é Exclusão are
            // never auto-filled. The insertion dialogue still allows them.
            var exclusions = _categories is null
                ? new HashSet<int>()
                : (await _categories.GetAllAsync())
                    .Where(c => c.Kind == CategoryKind.Exclusion)
                    .Select(c => c.Id)
                    .ToHashSet();

            var misses = 0;
            var appended = 0;
            // Each pass appends at most 30 items, even if minimumAhead is not yet reached, so one
            // call never floods the playlist.
            while (committed < minimumAhead && appended < 30)
            {
                // Items are planned for the moment they would start, which is now plus everything
                // already queued. A deep queue can therefore plan into the next hour's clock.
                var planned = await PlanNextAsync(context, _state, DateTime.Now + committed);
                if (planned.Track is null)
                {
                    // More than three misses means four trackless results in a row. The cursor
                    // time does not move here, so retries rely on the rotation cursor advancing
                    // inside PlanNextAsync.
                    if (++misses > 3)
                    {
                        break;
                    }

                    continue;
                }

                misses = 0;

                if (planned.SlotKind is ClockItemKind.Category
                    && planned.SlotCategoryId is { } bucketCategory)
                {
                    // Category slots are inserted as UNRESOLVED: the real track
                    // is only chosen when the console is about to play them and
                    // reflects what actually went on the air. The new
                    // item is added through the backend, not the console, so it
                    // is not flagged as a manual insertion.
                    await _playlistRepository.AddItemAsync(new PlaylistItem
                    {
                        PlaylistId = playlist.Id,
                        ItemType = PlaylistItemType.Command,
                        CommandPayload = ListCommandPayload.Build(new ListCommand(
                            ListCommandKind.Bucket,
                            0,
                            null,
                            planned.SlotCategoryName ?? "Música",
                            null,
                            bucketCategory,
                            true,
                            !exclusions.Contains(bucketCategory))),
                        PlannedStart = planned.PlannedStart
                    });
                    // This 210 s estimate must match the value Duration() gives Bucket commands.
                    // Otherwise the next pass would count the queue differently from this one and
                    // over- or under-fill it.
                    committed += TimeSpan.FromSeconds(210); // estimated average song
                }
                else if (planned.SlotKind is ClockItemKind.Folder && planned.SlotFolderPath is { } folder)
                {
                    // Folder slots likewise resolve at execution time, one file
                    // from the folder — not a pre-baked track.
                    await _playlistRepository.AddItemAsync(new PlaylistItem
                    {
                        PlaylistId = playlist.Id,
                        ItemType = PlaylistItemType.Command,
                        CommandPayload = ListCommandPayload.Build(new ListCommand(
                            ListCommandKind.Path,
                            0,
                            folder,
                            null,
                            null,
                            null,
                            true,
                            false)),
                        PlannedStart = planned.PlannedStart
                    });
                    committed += TimeSpan.FromSeconds(210);
                }
                else
                {
                    await _playlistRepository.AddItemAsync(new PlaylistItem
                    {
                        PlaylistId = playlist.Id,
                        ItemType = PlaylistItemType.Track,
                        TrackId = planned.Track.Id,
                        Track = planned.Track,
                        PlannedStart = planned.PlannedStart
                    });
                    committed += Max(planned.Duration, MinimumItemLength);
                }

                appended++;
            }

            // Hand AudioEngine the new queue so the runup has 5 items loaded.
            // Without this the runup only ever sees whatever the
            // planner managed to gather at start-up.
            if (appended > 0)
            {
                // The queue is handed over only when something was appended, so a pass that adds
                // nothing leaves the engine's queue untouched.
                var fresh = await _playlistRepository.GetItemsAsync(playlist.Id);
                _audioEngine.SetQueue(fresh);
            }

            return appended;
        }
        finally
        {
            _fillLock.Release();
        }
    }

    // ------------------------------------------------------------ item picking

    /// <summary>
    /// Plans one playlist item for the hour containing <paramref name="at"/>:
    /// the program's clock at the position its previous selections left us.
    /// </summary>
    private async Task<PlannedItem> PlanNextAsync(PlanContext context, RotationState state, DateTime at)
    {
        var program = FindProgram(context.Programs, at);
        // An hour with no program falls back to the default clock, under the "Programação livre"
        // name.
        var clockId = program?.ClockId ?? context.DefaultClockId;
        var programName = program?.Name ?? "Programação livre";

        // A missing clock id, an id absent from the loaded clocks, or a clock with no slots all
        // yield an item without a Track. Callers count that as a miss.
        if (clockId is null || !context.Clocks.TryGetValue(clockId.Value, out var clock) || clock.Items.Count == 0)
        {
            return new PlannedItem
            {
                PlannedStart = at,
                ProgramName = programName,
                SlotLabel = "(sem relógio configurado)"
            };
        }

        // Keep the walk aligned with the clock: restart when the hour changes
        // or when the clock assigned to the hour is a different one.
        var hourStart = at.Date.AddHours(at.Hour);
        // The walk restarts at slot 0 whenever the hour or the clock changes, so each hour opens
        // with the clock's first slot. Within the same hour and clock, the cursor carries on from
        // where earlier picks left it, across calls and across fill passes.
        if (state.CursorHour != hourStart || state.CursorClockId != clockId.Value)
        {
            state.CursorHour = hourStart;
            state.CursorClockId = clockId.Value;
            state.CursorIndex = 0;
        }

        for (var tried = 0; tried < clock.Items.Count; tried++)
        {
            // The modulo wraps the ever-growing index back onto the slot list. The loop above caps
            // attempts at Items.Count, so each slot is tried at most once per call before giving
            // up.
            var slot = clock.Items[state.CursorIndex % clock.Items.Count];
            state.CursorIndex++;

            var track = await PickAsync(slot, state, at);
            if (track is not null)
            {
                // Remembering the pick here is what lets later category picks avoid this track and
                // artist.
                state.Remember(track.Id, track.Artist);
                return new PlannedItem
                {
                    PlannedStart = at,
                    ProgramName = programName,
                    SlotLabel = $"{KindLabel(slot.Kind)}: {slot.Describe()}",
                    Track = track,
                    SlotKind = slot.Kind,
                    SlotCategoryId = slot.CategoryId,
                    SlotCategoryName = slot.CategoryName,
                    SlotFolderPath = slot.FolderPath
                };
            }
        }

        return new PlannedItem
        {
            PlannedStart = at,
            ProgramName = programName,
            SlotLabel = $"Relógio \"{clock.Name}\" sem conteúdo disponível"
        };
    }

    private Task<Track?> PickAsync(ClockItem slot, RotationState state, DateTime at)
        => slot.Kind switch
        {
            ClockItemKind.Category => PickFromCategoryAsync(slot.CategoryId, state),
            ClockItemKind.Folder => PickFromFolderAsync(slot.FolderPath, state),
            ClockItemKind.FixedFile => slot.TrackId is { } id ? _trackRepository.GetByIdAsync(id) : Task.FromResult<Track?>(null),
            ClockItemKind.HoraCerta => PickHoraCertaAsync(at),
            ClockItemKind.Temperature => PickTemperatureAsync(),
            _ => Task.FromResult<Track?>(null)
        };

    /// <summary>"Hora certa": the recorded file for the hour being programmed.
    /// Missing files are skipped silently by the walk.</summary>
    private async Task<Track?> PickHoraCertaAsync(DateTime at)
    {
        var folder = MediaFolders.PathOf("Hora_Certa", null);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return null;
        }

        // One recording per clock hour, named "HH - ...".
        var prefix = at.Hour.ToString("D2");
        var file = Directory.EnumerateFiles(folder, "*", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true
            })
            .FirstOrDefault(f => Path.GetFileName(f).StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        // The recording goes through the import service, so it plays as an ordinary Track.
        return file is null ? null : await _trackImportService.ImportFileAsync(file);
    }

    /// <summary>
    /// Weather jingles: reads the current temperature and imports the
    /// file the temperature service resolves for it. Null when either step
    /// fails, which skips the slot silently.
    /// </summary>
    private async Task<Track?> PickTemperatureAsync()
    {
        // With no temperature service, or no current reading, this returns null and the walk moves
        // to the next slot.
        if (_temperature is null || await _temperature.GetCurrentTemperatureAsync() is not { } celsius)
        {
            return null;
        }

        var path = await _temperature.ResolveTemperatureFileAsync(celsius);
        return path is null ? null : await _trackImportService.ImportFileAsync(path);
    }

    /// <summary>
    /// Rotation within a category: least recently played first, avoiding the
    /// last played track and artists heard recently, picking randomly among the
    /// least played so the result does not repeat deterministically.
    /// </summary>
    private async Task<Track?> PickFromCategoryAsync(int? categoryId, RotationState state)
    {
        if (categoryId is not { } id)
        {
            return null;
        }

        // The 100000 limit fetches the whole category in practice. Deleted tracks and tracks with
        // no known duration are never candidates.
        var candidates = (await _trackRepository.SearchAsync(null, id, limit: 100000))
            .Where(t => !t.IsDeleted && t.DurationMs > 0)
            .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        // These are snapshots, so the recent window does not shift while this pick is being
        // computed.
        var recentIds = state.RecentTrackIds.ToHashSet();
        var recentArtists = state.RecentArtists.ToHashSet(StringComparer.OrdinalIgnoreCase);

        bool ArtistFree(Track t) => string.IsNullOrWhiteSpace(t.Artist) || !recentArtists.Contains(t.Artist.Trim());

        // Tiers that balance rotation against repetition: a track already
        // played stays out of the running until every other one HAS played.
        // In a small category this keeps the same sequence going around
        // (A B C A B C) — otherwise a track freshly dropped back in from
        // replay would jump to the head of the line and break the order.
        var fresh = candidates.Where(t => !recentIds.Contains(t.Id) && ArtistFree(t)).ToList();
        if (fresh.Count == 0)
        {
            // Everything is in the recent window: relax the artist rule.
            fresh = candidates.Where(t => !recentIds.Contains(t.Id)).ToList();
        }
        if (fresh.Count == 0)
        {
            // Everything available has been played: anything but the last one
            // on the air, so a full lap does not hand the same track back twice.
            fresh = candidates
                .Where(t => t.Id != (state.RecentTrackIds.First?.Value ?? -1))
                .ToList();
        }
        // This last fallback covers a category whose only track is the one just played. candidates
        // is non-empty here, so fresh never ends up empty.
        if (fresh.Count == 0)
        {
            fresh = candidates;
        }

        // Then prefer artists with the most unplayed tracks left in the whole
        // category, and within that the least recently played tracks.
        var unplayedByArtist = candidates
            .Where(t => !recentIds.Contains(t.Id) && !string.IsNullOrWhiteSpace(t.Artist))
            .GroupBy(t => t.Artist.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        // Artists with more unplayed tracks left sort first. A blank artist, or one with nothing
        // unplayed, ranks as if it had 1. Inside a rank, tracks never played (null LastPlayedAt,
        // read as MinValue) come before older plays.
        var ranked = fresh
            .OrderByDescending(t =>
                string.IsNullOrWhiteSpace(t.Artist)
                || !unplayedByArtist.TryGetValue(t.Artist.Trim(), out var unplayed)
                    ? 1
                    : unplayed)
            .ThenBy(t => t.LastPlayedAt ?? DateTime.MinValue)
            .ToList();

        // Pick randomly among the leading quarter (at least three) so ties
        // spread the programming across the category.
        var take = Math.Max(3, ranked.Count / 4);
        var top = ranked.Take(take).ToList();
        return top[_random.Next(top.Count)];
    }

    /// <summary>Random file from a folder, recursive over subfolders, skipping
    /// the files this folder handed out recently until none is left.
    /// Returns null when the folder is missing or holds no file, which makes
    /// the walk move to the next slot without blocking.</summary>
    private async Task<Track?> PickFromFolderAsync(string? folder, RotationState state)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return null;
        }

        List<string> files;
        try
        {
            files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        if (files.Count == 0)
        {
            return null;
        }

        // Fully random, but never a file that just left the console: a
        // repeat back to back is the same track playing again.
        var recent = state.RecentFolderFiles.TryGetValue(folder, out var bag)
            ? bag.ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();
        // Once every file in the folder is in the recent list, the whole folder becomes eligible
        // again.
        var eligible = files.Where(f => !recent.Contains(f)).ToList();
        if (eligible.Count == 0)
        {
            eligible = files;
        }
        // At most five random files are imported per call. Files that fail to import or have no
        // duration are passed over.
        foreach (var file in eligible.OrderBy(_ => _random.Next()).Take(5))
        {
            var track = await _trackImportService.ImportFileAsync(file);
            if (track is not null && track.DurationMs > 0)
            {
                // The folder's file count is passed along with the file, so the recent window can
                // be sized to the folder.
                state.RememberFolderFile(folder, file, files.Count);
                return track;
            }
        }

        return null;
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>
    /// Rotation seed: playlist tracks played earlier today (typically the
    /// morning automation) must not replay the same songs.
    /// </summary>
    private async Task SeedFromPlaylistAsync()
    {
        if (_state.Seeded)
        {
            return;
        }

        var playlist = await _playlistRepository.GetOrCreateOnAirPlaylistAsync();
        // Only the last 40 playlist items that carry a track seed the rotation. This runs once per
        // engine instance, because Seeded stays true afterwards.
        foreach (var item in (await _playlistRepository.GetItemsAsync(playlist.Id))
            .Where(i => i.Track is not null)
            .TakeLast(RotationState.RecentTracksToAvoid))
        {
            _state.Remember(item.Track!.Id, item.Track.Artist);
        }

        _state.Seeded = true;
    }

    public static string KindLabel(ClockItemKind kind) => kind switch
    {
        ClockItemKind.Category => "Categoria",
        ClockItemKind.Folder => "Pasta aleatória",
        ClockItemKind.FixedFile => "Arquivo fixo",
        ClockItemKind.HoraCerta => "Hora certa",
        ClockItemKind.Temperature => "Temperatura",
        _ => kind.ToString()
    };

    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;

    /// <summary>Committed duration of a pending playlist item. Commands take
    /// time on the air too — counting them as zero let every lap insert the
    /// same two or three tracks (folder and bucket commands count ~3.5 min).</summary>
    private static TimeSpan Duration(PlaylistItem item)
    {
        if (item.Track is not null)
        {
            return item.Track.Duration;
        }

        // Path and Bucket commands count 210 s, the same estimate the fill loop adds when it
        // appends them. Other commands count zero.
        return item.ItemType == PlaylistItemType.Command
            && ListCommandPayload.Parse(item.CommandPayload)?.Kind is ListCommandKind.Path or ListCommandKind.Bucket
            ? TimeSpan.FromSeconds(210)
            : TimeSpan.Zero;
    }

    /// <summary>Grid + clocks captured once per fill run, so the planning loop
    /// does not re-read every clock from the database for every appended item.</summary>
    private sealed record PlanContext(
        IReadOnlyList<RadioProgram> Programs,
        IReadOnlyDictionary<int, Clock> Clocks,
        int? DefaultClockId);
}
