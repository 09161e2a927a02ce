/*
 * Persists library tracks in SQLite through Dapper, with one connection per call from the injected
 * factory. Reads share Select, which joins each track's category name and colour. GetAllAsync and
 * SearchAsync leave soft-deleted rows out, while the lookups by id and by file path return them
 * too. Writes are one insert plus narrow updates; the delete flag, duration, path and loudness
 * updates also stamp updated_at with SQLite's local time, and no method removes a row.
 */
using Dapper;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data.Repositories;

public class TrackRepository : ITrackRepository
{
    /// <summary>Track columns over <c>tracks t LEFT JOIN categories c</c>; also used by the
    /// repositories that load an item's track.</summary>
    internal const string Columns = """
        t.id AS Id, t.file_path AS FilePath, t.file_hash AS FileHash, t.title AS Title, t.artist AS Artist,
        t.album AS Album, t.year AS Year, t.genre AS Genre, t.category_id AS CategoryId,
        c.name AS CategoryName, c.color_hex AS CategoryColorHex, t.duration_ms AS DurationMs,
        t.sample_rate AS SampleRate, t.channels AS Channels, t.bitrate_kbps AS BitrateKbps,
        t.integrated_lufs AS IntegratedLufs, t.peak_db AS PeakDb, t.cue_in_ms AS CueInMs, t.cue_out_ms AS CueOutMs,
        t.intro_ms AS IntroMs, t.fade_in_ms AS FadeInMs, t.fade_out_ms AS FadeOutMs, t.cover_art_path AS CoverArtPath,
        t.play_count AS PlayCount, t.last_played_at AS LastPlayedAt, t.is_deleted AS IsDeleted,
        t.added_at AS AddedAt, t.updated_at AS UpdatedAt
        """;

    /// <summary>
    /// LEFT JOIN keeps tracks whose category_id is null or matches no category; their CategoryName
    /// and CategoryColorHex come back null.
    /// </summary>
    private const string Select = $"SELECT {Columns} FROM tracks t LEFT JOIN categories c ON c.id = t.category_id";

    private readonly ISqliteConnectionFactory _connectionFactory;

    public TrackRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<int> AddAsync(Track track)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Columns not listed, such as play_count, is_deleted, is_system and added_at, take
        // whatever the table supplies. last_insert_rowid on this connection gives the new id,
        // which is set on the passed track.
        track.Id = await connection.ExecuteScalarAsync<int>(
            """
            INSERT INTO tracks (file_path, file_hash, title, artist, album, year, genre, category_id, duration_ms,
                sample_rate, channels, bitrate_kbps, integrated_lufs, peak_db, cue_in_ms, cue_out_ms, intro_ms,
                fade_in_ms, fade_out_ms, cover_art_path)
            VALUES (@FilePath, @FileHash, @Title, @Artist, @Album, @Year, @Genre, @CategoryId, @DurationMs,
                @SampleRate, @Channels, @BitrateKbps, @IntegratedLufs, @PeakDb, @CueInMs, @CueOutMs, @IntroMs,
                @FadeInMs, @FadeOutMs, @CoverArtPath);
            SELECT last_insert_rowid();
            """, track);
        return track.Id;
    }

    public async Task<IReadOnlyList<Track>> GetAllAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Titles sort case-insensitively for ASCII letters.
        var rows = await connection.QueryAsync<Track>($"{Select} WHERE t.is_deleted = 0 ORDER BY t.title COLLATE NOCASE;");
        return rows.ToList();
    }

    public async Task<Track?> GetByIdAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // No is_deleted filter, so a soft-deleted track still loads by id.
        return await connection.QuerySingleOrDefaultAsync<Track>($"{Select} WHERE t.id = @id;", new { id });
    }

    public async Task<Track?> GetByFilePathAsync(string filePath)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // file_path is not assumed unique here: ORDER BY id LIMIT 1 returns the lowest-id match,
        // deleted or not, and null when none matches.
        return await connection.QueryFirstOrDefaultAsync<Track>(
            $"{Select} WHERE t.file_path = @filePath ORDER BY t.id LIMIT 1;", new { filePath });
    }

    /// <summary>Library search: deleted and system tracks (command silences, joined time
    /// announcements) stay out. The text matches title, artist, album or file path.</summary>
    public async Task<IReadOnlyList<Track>> SearchAsync(string? query, int? categoryId, int limit = 300)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // A null categoryId makes its test true and turns the category filter off. A blank or
        // whitespace query becomes a null pattern with the same effect; otherwise it is trimmed
        // and wrapped in %, so " love " becomes "%love%" and, since LIKE ignores ASCII case,
        // matches "Lovely Day". limit caps the rows after sorting.
        var rows = await connection.QueryAsync<Track>(
            $"""
            {Select}
            WHERE t.is_deleted = 0 AND t.is_system = 0
              AND (@categoryId IS NULL OR t.category_id = @categoryId)
              AND (@pattern IS NULL OR t.title LIKE @pattern OR t.artist LIKE @pattern
                   OR t.album LIKE @pattern OR t.file_path LIKE @pattern)
            ORDER BY t.title COLLATE NOCASE
            LIMIT @limit;
            """,
            new { categoryId, pattern = string.IsNullOrWhiteSpace(query) ? null : $"%{query.Trim()}%", limit });
        return rows.ToList();
    }

    public async Task MarkSystemAsync(int trackId)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Only SearchAsync filters is_system, so GetAllAsync still returns a system track;
        // updated_at is left unchanged.
        await connection.ExecuteAsync("UPDATE tracks SET is_system = 1 WHERE id = @trackId;", new { trackId });
    }

    public async Task RegisterPlaybackAsync(int trackId, DateTime playedAtUtc)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // The count is incremented inside SQL, so two plays registered at once both count. The
        // time is stored as passed, and updated_at is not touched.
        await connection.ExecuteAsync(
            "UPDATE tracks SET play_count = play_count + 1, last_played_at = @playedAtUtc WHERE id = @trackId;",
            new { trackId, playedAtUtc });
    }

    public async Task SoftDeleteAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // The row stays, so lookups by id or path still find it; a missing id changes nothing.
        await connection.ExecuteAsync(
            "UPDATE tracks SET is_deleted = 1, updated_at = datetime('now', 'localtime') WHERE id = @id;", new { id });
    }

    public async Task UpdateDurationAsync(int trackId, int durationMs)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync(
            "UPDATE tracks SET duration_ms = @durationMs, updated_at = datetime('now', 'localtime') WHERE id = @trackId;",
            new { trackId, durationMs });
    }

    public async Task UpdateFilePathAsync(int trackId, string filePath)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync(
            "UPDATE tracks SET file_path = @filePath, updated_at = datetime('now', 'localtime') WHERE id = @trackId;",
            new { trackId, filePath });
    }

    public async Task UpdateLoudnessAsync(int trackId, double integratedLufs, double peakDb)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync(
            "UPDATE tracks SET integrated_lufs = @integratedLufs, peak_db = @peakDb, updated_at = datetime('now', 'localtime') WHERE id = @trackId;",
            new { trackId, integratedLufs, peakDb });
    }
}
