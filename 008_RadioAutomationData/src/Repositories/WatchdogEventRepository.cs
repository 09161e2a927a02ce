/*
 * Appends watchdog events to the SQLite table watchdog_events, one connection per call, and writes
 * the generated id back onto the event.
 */
using Dapper;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data.Repositories;

public class WatchdogEventRepository : IWatchdogEventRepository
{
    private readonly ISqliteConnectionFactory _connectionFactory;

    public WatchdogEventRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>An event without OccurredAt is stamped with the current local time.</summary>
    public async Task AddAsync(WatchdogEvent ev)
    {
        // An unset OccurredAt equals DateTime's default, 0001-01-01; it is filled on the caller's
        // object before insert.
        if (ev.OccurredAt == default) ev.OccurredAt = DateTime.Now;
        using var connection = _connectionFactory.CreateOpenConnection();
        // last_insert_rowid on this connection yields the new row's id.
        ev.Id = await connection.ExecuteScalarAsync<int>(
            """
            INSERT INTO watchdog_events (occurred_at, kind, detail, action_taken, resolved_at)
            VALUES (@OccurredAt, @Kind, @Detail, @ActionTaken, @ResolvedAt);
            SELECT last_insert_rowid();
            """, ev);
    }
}
