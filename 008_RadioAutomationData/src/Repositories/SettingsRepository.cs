/*
 * Reads and writes single string settings by key in the settings table. Each call opens and
 * disposes its own connection.
 */
using Dapper;
using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.Data.Repositories;

/// <summary>Key/value settings of the studio (table <c>settings</c>).</summary>
public class SettingsRepository : ISettingsStore
{
    private readonly ISqliteConnectionFactory _connectionFactory;

    public SettingsRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns null both for a missing key and for a key stored with a null value, so the two cases
    /// cannot be told apart here.
    /// </summary>
    public async Task<string?> GetAsync(string key)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        return await connection.ExecuteScalarAsync<string?>(
            "SELECT value FROM settings WHERE key = @key;", new { key });
    }

    /// <summary>
    /// Upsert on key: a new key is inserted, and an existing key has its value and updated_at
    /// replaced in place. The timestamp uses SQLite's local time.
    /// </summary>
    public async Task SetAsync(string key, string? value)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync(
            """
            INSERT INTO settings (key, value, updated_at) VALUES (@key, @value, datetime('now', 'localtime'))
            ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at;
            """, new { key, value });
    }
}
