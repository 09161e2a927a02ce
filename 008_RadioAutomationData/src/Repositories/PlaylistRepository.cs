/*
 * Manages playlists and their items in SQLite. Playlist 1 is the on-air list; it is created on
 * demand and is left out of the name lookup and of listing by kind. Item order comes from a
 * position column: appending uses the current maximum plus one, while ReorderAsync and
 * ReplacePlaylistAsync renumber from zero inside a transaction. Item reads join the track and its
 * category, so each item comes back with its Track filled in.
 */
using Dapper;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data.Repositories;

public class PlaylistRepository : IPlaylistRepository
{
    /// <summary>The on-air list is playlist 1 (the API and PadPro address it by that id).</summary>
    private const int OnAirPlaylistId = 1;
    /// <summary>
    /// Used only when the on-air row is first created. Every lookup of that row goes by id, not by
    /// this name.
    /// </summary>
    private const string OnAirPlaylistName = "PLAYBACK";

    /// <summary>
    /// Item columns come first, followed by the track columns. In the reads below, splitOn "Id"
    /// divides each row at a column named Id after the item columns and hands the rest to Track.
    /// The left joins keep items whose track_id is null or points at no track.
    /// </summary>
    private const string SelectItems = $"""
        SELECT pi.id AS Id, pi.playlist_id AS PlaylistId, pi.position AS Position, pi.item_type AS ItemType,
               pi.track_id AS TrackId, pi.streaming_source_id AS StreamingSourceId, pi.command_payload AS CommandPayload,
               pi.planned_start AS PlannedStart, pi.planned_end AS PlannedEnd, pi.actual_start AS ActualStart,
               pi.actual_end AS ActualEnd, pi.expires_at AS ExpiresAt, pi.status AS Status,
               pi.scheduler_occurrence_id AS SchedulerOccurrenceId, pi.campaign_id AS CampaignId, pi.client_id AS ClientId,
               {TrackRepository.Columns}
        FROM playlist_items pi
        LEFT JOIN tracks t ON t.id = pi.track_id
        LEFT JOIN categories c ON c.id = t.category_id
        """;

    /// <summary>
    /// Shared by AddItemAsync and ReplacePlaylistAsync. Position is taken from the item, so callers
    /// must set it first. The trailing SELECT gives the new rowid because it runs in the same
    /// command.
    /// </summary>
    private const string InsertItem = """
        INSERT INTO playlist_items (playlist_id, position, item_type, track_id, streaming_source_id, command_payload,
            planned_start, planned_end, actual_start, actual_end, expires_at, status, scheduler_occurrence_id,
            campaign_id, client_id)
        VALUES (@PlaylistId, @Position, @ItemType, @TrackId, @StreamingSourceId, @CommandPayload,
            @PlannedStart, @PlannedEnd, @ActualStart, @ActualEnd, @ExpiresAt, @Status, @SchedulerOccurrenceId,
            @CampaignId, @ClientId);
        SELECT last_insert_rowid();
        """;

    private readonly ISqliteConnectionFactory _connectionFactory;

    public PlaylistRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// If the row exists it is returned at once. Otherwise INSERT OR IGNORE with the fixed id keeps
    /// a row that another caller created in the meantime instead of failing. QuerySingle then reads
    /// whichever row exists and throws only if there is none.
    /// </summary>
    public async Task<Playlist> GetOrCreateOnAirPlaylistAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        const string select = "SELECT id AS Id, name AS Name, kind AS Kind FROM playlists WHERE id = @id;";
        var playlist = await connection.QuerySingleOrDefaultAsync<Playlist>(select, new { id = OnAirPlaylistId });
        if (playlist is not null) return playlist;

        await connection.ExecuteAsync(
            "INSERT OR IGNORE INTO playlists (id, name, kind) VALUES (@id, @name, @kind);",
            new { id = OnAirPlaylistId, name = OnAirPlaylistName, kind = PlaylistKind.Simple });
        return await connection.QuerySingleAsync<Playlist>(select, new { id = OnAirPlaylistId });
    }

    /// <summary>
    /// Finds the lowest-id playlist with that name, excluding playlist 1, so asking for the on-air
    /// list's own name never returns the on-air list. If nothing matches, a new Simple playlist is
    /// inserted and its id returned.
    /// </summary>
    public async Task<int> GetOrCreateNamedPlaylistAsync(string name)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var id = await connection.ExecuteScalarAsync<int?>(
            "SELECT id FROM playlists WHERE name = @name AND id <> @onAir ORDER BY id LIMIT 1;",
            new { name, onAir = OnAirPlaylistId });
        return id ?? await connection.ExecuteScalarAsync<int>(
            "INSERT INTO playlists (name, kind) VALUES (@name, @kind); SELECT last_insert_rowid();",
            new { name, kind = PlaylistKind.Simple });
    }

    /// <summary>
    /// Inserts a new row without checking whether the name already exists, unlike
    /// GetOrCreateNamedPlaylistAsync.
    /// </summary>
    public async Task<int> CreatePlaylistAsync(string name, PlaylistKind kind)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        return await connection.ExecuteScalarAsync<int>(
            "INSERT INTO playlists (name, kind) VALUES (@name, @kind); SELECT last_insert_rowid();",
            new { name, kind });
    }

    /// <summary>
    /// The on-air playlist is left out even when its kind matches: it is created as Simple, yet
    /// asking for Simple never returns playlist 1.
    /// </summary>
    public async Task<IReadOnlyList<Playlist>> GetPlaylistsAsync(PlaylistKind kind)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<Playlist>(
            "SELECT id AS Id, name AS Name, kind AS Kind FROM playlists WHERE kind = @kind AND id <> @onAir ORDER BY name COLLATE NOCASE;",
            new { kind, onAir = OnAirPlaylistId });
        return rows.ToList();
    }

    /// <summary>
    /// Items are ordered by position, and id breaks ties when two positions are equal. The map
    /// lambda attaches the track part of each row to its item.
    /// </summary>
    public async Task<IReadOnlyList<PlaylistItem>> GetItemsAsync(int playlistId)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<PlaylistItem, Track, PlaylistItem>(
            $"{SelectItems} WHERE pi.playlist_id = @playlistId ORDER BY pi.position, pi.id;",
            (item, track) => { item.Track = track; return item; },
            new { playlistId }, splitOn: "Id");
        return rows.ToList();
    }

    /// <summary>
    /// FirstOrDefault yields null when no item has that id.
    /// </summary>
    public async Task<PlaylistItem?> GetItemAsync(int itemId)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<PlaylistItem, Track, PlaylistItem>(
            $"{SelectItems} WHERE pi.id = @itemId;",
            (item, track) => { item.Track = track; return item; },
            new { itemId }, splitOn: "Id");
        return rows.FirstOrDefault();
    }

    /// <summary>Appends the item at the end of its playlist and sets its Id and Position.</summary>
    public async Task<int> AddItemAsync(PlaylistItem item)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // The next position is one past the current maximum, or 0 for an empty list because MAX is
        // NULL and COALESCE falls back. For example, positions 0, 1 and 4 give 5.
        item.Position = await connection.ExecuteScalarAsync<int>(
            "SELECT COALESCE(MAX(position) + 1, 0) FROM playlist_items WHERE playlist_id = @PlaylistId;", item);
        item.Id = await connection.ExecuteScalarAsync<int>(InsertItem, item);
        return item.Id;
    }

    /// <summary>Writes the item's content and state; its place in the list changes only through
    /// ReorderAsync.</summary>
    public async Task UpdateItemAsync(PlaylistItem item)
    {
        // playlist_id is not written either, so this cannot move an item to another playlist.
        // Every other column is overwritten from the item, nulls included.
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync(
            """
            UPDATE playlist_items SET item_type = @ItemType, track_id = @TrackId, streaming_source_id = @StreamingSourceId,
                command_payload = @CommandPayload, planned_start = @PlannedStart, planned_end = @PlannedEnd,
                actual_start = @ActualStart, actual_end = @ActualEnd, expires_at = @ExpiresAt, status = @Status,
                scheduler_occurrence_id = @SchedulerOccurrenceId, campaign_id = @CampaignId, client_id = @ClientId
            WHERE id = @Id;
            """, item);
    }

    public async Task DeleteItemAsync(int itemId)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync("DELETE FROM playlist_items WHERE id = @itemId;", new { itemId });
    }

    /// <summary>
    /// Changes only track_id. Passing null clears it, and later reads then return the item with no
    /// track columns.
    /// </summary>
    public async Task SetItemTrackAsync(int itemId, int? trackId)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync(
            "UPDATE playlist_items SET track_id = @trackId WHERE id = @itemId;", new { itemId, trackId });
    }

    /// <summary>Each listed item takes its index in the list as its position.</summary>
    public async Task ReorderAsync(int playlistId, IReadOnlyList<int> orderedItemIds)
    {
        // All updates share one transaction; if one fails, the uncommitted transaction rolls back
        // on dispose and no position changes. The playlist_id condition skips ids from other
        // playlists. Unlisted items keep their old positions, which may now equal a new index, and
        // id then decides their order on read. For example, [7, 3] gives item 7 position 0 and
        // item 3 position 1.
        using var connection = _connectionFactory.CreateOpenConnection();
        using var transaction = connection.BeginTransaction();
        for (var i = 0; i < orderedItemIds.Count; i++)
        {
            await connection.ExecuteAsync(
                "UPDATE playlist_items SET position = @position WHERE id = @id AND playlist_id = @playlistId;",
                new { position = i, id = orderedItemIds[i], playlistId }, transaction);
        }
        transaction.Commit();
    }

    /// <summary>The playlist's items are replaced by copies of the given ones, in the given order;
    /// each item gets its new Id, PlaylistId and Position.</summary>
    public async Task ReplacePlaylistAsync(int playlistId, IReadOnlyList<PlaylistItem> items)
    {
        // The delete and the inserts share one transaction, so a failed insert also undoes the
        // delete. The objects passed in are modified and their old Ids overwritten, so items read
        // from another playlist are inserted as copies rather than moved.
        using var connection = _connectionFactory.CreateOpenConnection();
        using var transaction = connection.BeginTransaction();
        await connection.ExecuteAsync(
            "DELETE FROM playlist_items WHERE playlist_id = @playlistId;", new { playlistId }, transaction);
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            item.PlaylistId = playlistId;
            item.Position = i;
            item.Id = await connection.ExecuteScalarAsync<int>(InsertItem, item, transaction);
        }
        transaction.Commit();
    }
}
