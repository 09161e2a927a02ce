/*
 * Builds the play report and loads list files for the programmer endpoints. BuildAdReportAsync
 * reads play-log rows for a window of whole days and sorts them by play time. It keeps ads,
 * non-ads or every row, caps the list, and derives totals plus per-item and per-day summaries into
 * an AdReport. OpenListAsync reads a list file line by line, turns command lines into command
 * items and audio paths into imported track items, then replaces the on-air playlist and hands the
 * stored items to the engine.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Api;

public static partial class ProgrammerEndpoints
{
    /// <summary>
    /// Rows beyond this count, taken in play-time order, are dropped and the report is flagged as
    /// truncated.
    /// </summary>
    private const int MaxReportEntries = 20000;

    /// Plays in the period [from, to] (yyyy-MM-dd, both days whole; default the last 7 days).
    /// mode "ads" keeps the commercials (logged as comercial, tied to a client/campaign or played
    /// from the Comerciais folder), "music" the rest, "all" everything.
    private static async Task<AdReport> BuildAdReportAsync(
        string? from, string? to, int? clientId, int? campaignId, string mode,
        IPlayLogRepository logs, ITrackRepository tracks)
    {
        var toDay = ParseDay(to) ?? DateTime.Today;
        var fromDay = ParseDay(from) ?? toDay.AddDays(-6);
        // The upper bound is the last tick before the midnight after toDay, so day D ends at D
        // 23:59:59.9999999 and the end day is included in full. No item type is passed because
        // rows are classified below.
        var rows = await logs.QueryAsync(fromDay, toDay.AddDays(1).AddTicks(-1), clientId, campaignId, null);

        var folders = new Dictionary<int, string?>();
        var entries = new List<PlayLogEntry>();
        foreach (var entry in rows.OrderBy(e => e.PlayedAt))
        {
            if (mode != "all")
            {
                // A row counts as an ad when it is logged as comercial in any letter case, or when
                // it carries a client or campaign id.
                var isAd = string.Equals(entry.ItemType, "comercial", StringComparison.OrdinalIgnoreCase)
                    || entry.ClientId is not null || entry.CampaignId is not null;
                if (!isAd && entry.TrackId is int trackId)
                {
                    // Folder lookups are cached per track id, null results included, so a track
                    // played many times costs one repository read.
                    if (!folders.TryGetValue(trackId, out var folder))
                    {
                        folder = MediaFolders.FolderOf((await tracks.GetByIdAsync(trackId))?.FilePath, null);
                        folders[trackId] = folder;
                    }
                    isAd = folder == "Comerciais";
                }
                // A row is kept when its ad status matches the request. "ads" keeps ads, and any
                // mode other than "all" keeps non-ads, so an unknown mode behaves like "music".
                if (isAd != (mode == "ads"))
                {
                    continue;
                }
            }
            entries.Add(entry);
        }

        // Rows are sorted before truncation, so the earliest plays survive. The totals and
        // summaries below describe only the kept rows.
        var truncated = entries.Count > MaxReportEntries;
        if (truncated)
        {
            entries = entries.Take(MaxReportEntries).ToList();
        }

        // Missing durations count as zero, and milliseconds are summed as long and divided once,
        // so 1500 and 2700 ms give 4 s. Statuses other than tocado and pulado appear only in
        // plays.
        var totals = new
        {
            plays = entries.Count,
            played = entries.Count(e => e.Status == "tocado"),
            skipped = entries.Count(e => e.Status == "pulado"),
            durationSec = entries.Sum(e => (long)(e.DurationMs ?? 0)) / 1000,
            from = fromDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            to = toDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        };
        var byItem = entries
            .GroupBy(e => (e.TitleSnapshot, e.ClientName, e.CampaignName))
            .Select(g => new
            {
                title = g.Key.TitleSnapshot,
                client = g.Key.ClientName,
                campaign = g.Key.CampaignName,
                plays = g.Count(),
                durationSec = g.Sum(e => (long)(e.DurationMs ?? 0)) / 1000,
            })
            .OrderByDescending(x => x.plays)
            .ThenBy(x => x.title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var byDay = entries
            .GroupBy(e => e.PlayedAt.Date)
            .OrderBy(g => g.Key)
            .Select(g => new { day = g.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), plays = g.Count() })
            .ToList();

        return new AdReport(entries, totals, byItem, byDay, truncated);
    }

    /// <summary>
    /// Only yyyy-MM-dd in the invariant culture is accepted. Null, empty or any other shape gives
    /// null, and the caller then uses its default date.
    /// </summary>
    private static DateTime? ParseDay(string? value) =>
        DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day
            : null;

    /// Replaces the on-air list with the songs and commands of a list file (.seq, .m3u/.m3u8, .lst,
    /// .pls; UTF-8 or ANSI) and hands it to the engine.
    private static async Task<IResult> OpenListAsync(
        OpenListDto dto, IPlaylistRepository playlists, ITrackImportService import, IAudioEngine engine,
        IListCommandService commands)
    {
        var path = dto.Path?.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return Results.BadRequest(new { error = "Arquivo da lista não encontrado." });
        }

        var baseDir = Path.GetDirectoryName(path)!;
        var onAir = await playlists.GetOrCreateOnAirPlaylistAsync();
        var items = new List<PlaylistItem>();
        foreach (var raw in ListFileText.ReadAllLines(path))
        {
            var line = raw.Trim().Trim('"').Trim();
            // #MRS-CMD:{...}, in .pls MrsCmd1={...}: a list command, as the main window reads it.
            var payload = line.StartsWith("#MRS-CMD:", StringComparison.Ordinal) ? line["#MRS-CMD:".Length..]
                : line.StartsWith("MrsCmd", StringComparison.OrdinalIgnoreCase) && line.IndexOf('=') is > 6 and var at ? line[(at + 1)..]
                : null;
            if (payload is not null)
            {
                if (ListCommandPayload.Parse(payload) is { } command)
                {
                    items.Add(await commands.BuildItemAsync(command, onAir.Id));
                }
                continue;
            }
            // This check must stay after the command check, or #MRS-CMD lines would be skipped as
            // comments.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';'))
            {
                continue;
            }
            // .pls: File1=C:\...\song.mp3
            if (line.StartsWith("File", StringComparison.OrdinalIgnoreCase) && line.IndexOf('=') is > 4 and var eq)
            {
                // The guard needs at least one character between File and the equals sign: File1=
                // has its equals at 5 and passes, while File= does not. The same holds for
                // MrsCmd1=, whose equals is at 7.
                line = line[(eq + 1)..].Trim();
            }
            var file = Path.IsPathRooted(line) ? line : Path.GetFullPath(Path.Combine(baseDir, line));
            if (!IsAudio(file))
            {
                continue;
            }
            var track = await import.ImportFileAsync(file);
            if (track is not null)
            {
                // Position is read before the add, so positions run 0, 1, 2 across command and
                // track items in file order.
                items.Add(new PlaylistItem
                {
                    PlaylistId = onAir.Id,
                    Position = items.Count,
                    ItemType = PlaylistItemType.Track,
                    TrackId = track.Id,
                    Track = track,
                    Status = PlaylistItemStatus.Pending,
                });
            }
        }

        // Nothing has been written yet, so a list with no usable lines leaves the on-air playlist
        // unchanged.
        if (items.Count == 0)
        {
            return Results.BadRequest(new { error = "Nenhuma música encontrada na lista." });
        }

        await playlists.ReplacePlaylistAsync(onAir.Id, items);
        // Items are read back after the replace, so the engine receives the stored rows rather
        // than the in-memory list.
        engine.SetQueue(await playlists.GetItemsAsync(onAir.Id));
        return Results.Ok(new { count = items.Count });
    }
}
