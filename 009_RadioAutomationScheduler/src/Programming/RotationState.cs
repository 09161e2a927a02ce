using System;
using System.Collections.Generic;

namespace RadioAutomation.Scheduler.Programming;

/// <summary>
/// What NextTrack remembers between picks: the cursor over the hour's clocks, and which
/// tracks / artists / files played recently, so nothing repeats until a near-full cycle has
/// passed. A preview can simulate it on a copy — see <see cref="Clone"/>.
/// </summary>
internal sealed class RotationState
{
    public const int RecentTracksToAvoid = 40;
    public const int RecentArtistsToAvoid = 3;

    /// <summary>Which wall-clock hour has been gathered; holds until that hour ends.</summary>
    public DateTime CursorHour { get; set; } = DateTime.MinValue;

    public int CursorClockId { get; set; }
    public int CursorIndex { get; set; }

    public LinkedList<int> RecentTrackIds { get; } = new();
    public LinkedList<string> RecentArtists { get; } = new();

    /// <summary>Recent no_repetir picks per top-level rotation folder (case-insensitive).</summary>
    public Dictionary<string, LinkedList<string>> RecentFolderFiles { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True once the cursor is over a real hour.</summary>
    public bool Seeded { get; set; }

    public void Remember(int trackId, string? artist)
    {
        // Newest first, so trimming from the end drops the oldest; only the last 40 ids are kept.
        RecentTrackIds.AddFirst(trackId);
        while (RecentTrackIds.Count > RecentTracksToAvoid) RecentTrackIds.RemoveLast();
        // Blank or whitespace artists are never remembered, so they never block a pick.
        if (!string.IsNullOrWhiteSpace(artist))
        {
            // Trimmed so the same artist with stray spaces counts once; only the last 3 are kept.
            RecentArtists.AddFirst(artist.Trim());
            while (RecentArtists.Count > RecentArtistsToAvoid) RecentArtists.RemoveLast();
        }
    }

    /// <summary>Remember a no_repetir pick; the window is half the folder's file count.</summary>
    public void RememberFolderFile(string folder, string file, int folderSize)
    {
        if (!RecentFolderFiles.TryGetValue(folder, out var recents))
            RecentFolderFiles[folder] = recents = new LinkedList<string>();
        recents.AddFirst(file);
        // Window is half the folder's size, floored and at least 1: a folder of 10 keeps 5
        // recents, one of 1 or 0 still keeps 1.
        int keep = Math.Max(1, folderSize / 2);
        while (recents.Count > keep) recents.RemoveLast();
    }

    /// <summary>Independent copy — a preview can simulate hours ahead on one.</summary>
    public RotationState Clone()
    {
        var copy = new RotationState
        {
            CursorHour = CursorHour,
            CursorClockId = CursorClockId,
            CursorIndex = CursorIndex,
            Seeded = Seeded
        };
        // AddLast in iteration order keeps the copy newest-first, like the source.
        foreach (int id in RecentTrackIds) copy.RecentTrackIds.AddLast(id);
        foreach (string a in RecentArtists) copy.RecentArtists.AddLast(a);
        // Each folder list is copied, so a preview's picks never reach the live state's lists.
        foreach (var (folder, files) in RecentFolderFiles)
            copy.RecentFolderFiles[folder] = new LinkedList<string>(files);
        return copy;
    }
}
