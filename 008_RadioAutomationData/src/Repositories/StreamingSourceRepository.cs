/*
 * Stores streaming sources in the SQLite table streaming_sources through Dapper, opening a fresh
 * connection from the injected factory for each call and disposing it when the call ends. Every
 * read starts from the shared Select and appends its own filter and order. UpsertAsync picks
 * insert or update from the Id, and DeleteAsync removes a row by id.
 */
using Dapper;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data.Repositories;

/// <summary>Web radio stations (inputs) and streaming server outputs.</summary>
public class StreamingSourceRepository : IStreamingSourceRepository
{
    /// <summary>
    /// Select aliases each snake_case column to its property name so Dapper maps rows without
    /// configuration, and it ends without a clause so callers can append WHERE and ORDER BY; a new
    /// column missing here leaves its property unset.
    /// </summary>
    private const string Select = """
        SELECT id AS Id, name AS Name, kind AS Kind, url AS Url, reconnect_attempts AS ReconnectAttempts,
               reconnect_interval_sec AS ReconnectIntervalSec, fallback_playlist_id AS FallbackPlaylistId,
               is_enabled AS IsEnabled, username AS Username, bitrate_kbps AS BitrateKbps, audio_format AS AudioFormat,
               is_output AS IsOutput, host AS Host, port AS Port, mount AS Mount, password AS Password
        FROM streaming_sources
        """;

    private readonly ISqliteConnectionFactory _connectionFactory;

    public StreamingSourceRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<StreamingSource>> GetAllAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // NOCASE folds ASCII letters only, so "jazz fm" and "Jazz FM" sort together but accented
        // letters still compare by code.
        var rows = await connection.QueryAsync<StreamingSource>($"{Select} ORDER BY name COLLATE NOCASE;");
        return rows.ToList();
    }

    public async Task<IReadOnlyList<StreamingSource>> GetOutputsAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Only output rows, ordered by id rather than by name.
        var rows = await connection.QueryAsync<StreamingSource>($"{Select} WHERE is_output = 1 ORDER BY id;");
        return rows.ToList();
    }

    public async Task<StreamingSource?> GetByIdAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Yields null when no row has the id; Dapper's single-row call throws if more than one row
        // matches.
        return await connection.QuerySingleOrDefaultAsync<StreamingSource>($"{Select} WHERE id = @id;", new { id });
    }

    /// <summary>Id 0 inserts and sets the new Id; any other Id updates that row. Returns the Id.</summary>
    public async Task<int> UpsertAsync(StreamingSource source)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        if (source.Id == 0)
        {
            // ExecuteScalar returns the SELECT's value, and last_insert_rowid is per connection,
            // so on this fresh connection it is the id of this insert; it is written back onto the
            // caller's object.
            source.Id = await connection.ExecuteScalarAsync<int>(
                """
                INSERT INTO streaming_sources (name, kind, url, reconnect_attempts, reconnect_interval_sec,
                    fallback_playlist_id, is_enabled, username, bitrate_kbps, audio_format, is_output, host, port,
                    mount, password)
                VALUES (@Name, @Kind, @Url, @ReconnectAttempts, @ReconnectIntervalSec, @FallbackPlaylistId,
                    @IsEnabled, @Username, @BitrateKbps, @AudioFormat, @IsOutput, @Host, @Port, @Mount, @Password);
                SELECT last_insert_rowid();
                """, source);
            return source.Id;
        }
        // Every column is overwritten from the object, so fields left unset replace stored values;
        // an Id with no row changes nothing and is still returned.
        await connection.ExecuteAsync(
            """
            UPDATE streaming_sources SET name = @Name, kind = @Kind, url = @Url, reconnect_attempts = @ReconnectAttempts,
                reconnect_interval_sec = @ReconnectIntervalSec, fallback_playlist_id = @FallbackPlaylistId,
                is_enabled = @IsEnabled, username = @Username, bitrate_kbps = @BitrateKbps,
                audio_format = @AudioFormat, is_output = @IsOutput, host = @Host, port = @Port, mount = @Mount,
                password = @Password
            WHERE id = @Id;
            """, source);
        return source.Id;
    }

    public async Task DeleteAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // A missing id affects no rows and does not throw.
        await connection.ExecuteAsync("DELETE FROM streaming_sources WHERE id = @id;", new { id });
    }
}
