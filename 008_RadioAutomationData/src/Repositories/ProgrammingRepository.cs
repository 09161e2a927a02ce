/*
 * Stores hour clocks with their ordered slots, and the weekly programs that point at a clock.
 * Clocks are loaded in two queries, first the clocks and then all slots, and the slots are grouped
 * onto their clock in memory. Saving a clock rewrites its slots inside one transaction. Programs
 * keep their weekdays as a bit mask in weekdays_mask, packed from and unpacked into a set of
 * DayOfWeek.
 */
using Dapper;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data.Repositories;

/// <summary>Hour clocks (with their slots) and the weekly programs that play them.</summary>
public class ProgrammingRepository : IProgrammingRepository
{
    private readonly ISqliteConnectionFactory _connectionFactory;

    public ProgrammingRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<Clock>> GetClocksAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // All slots are read in one query, ordered by clock, position and id, and attached
        // afterwards. Category name, colour and track title come from left joins, so they are null
        // when a slot points at nothing.
        var clocks = (await connection.QueryAsync<Clock>(
            "SELECT id AS Id, name AS Name, color_hex AS ColorHex FROM clocks ORDER BY name COLLATE NOCASE, id;")).ToList();
        var items = await connection.QueryAsync<ClockItem>(
            """
            SELECT i.id AS Id, i.clock_id AS ClockId, i.position AS Position, i.kind AS Kind,
                   i.category_id AS CategoryId, i.folder_path AS FolderPath, i.track_id AS TrackId, i.label AS Label,
                   c.name AS CategoryName, c.color_hex AS CategoryColorHex, t.title AS TrackTitle
            FROM clock_items i
            LEFT JOIN categories c ON c.id = i.category_id
            LEFT JOIN tracks t ON t.id = i.track_id
            ORDER BY i.clock_id, i.position, i.id;
            """);
        // ToLookup returns an empty sequence for a clock with no slots, so every clock gets a
        // list. Slots whose clock_id matches no loaded clock are dropped.
        var byClock = items.ToLookup(i => i.ClockId);
        foreach (var clock in clocks) clock.Items = byClock[clock.Id].ToList();
        return clocks;
    }

    /// <summary>Inserts (Id 0, setting the Id) or updates the clock; its slots are replaced by
    /// <see cref="Clock.Items"/> in list order.</summary>
    public async Task<int> SaveClockAsync(Clock clock)
    {
        // Everything runs in one transaction. For an existing clock, the old slots are deleted and
        // reinserted, so slot Ids change on every save. If the save fails nothing is committed,
        // but any Ids already written onto the objects stay set.
        using var connection = _connectionFactory.CreateOpenConnection();
        using var transaction = connection.BeginTransaction();
        if (clock.Id == 0)
        {
            clock.Id = await connection.ExecuteScalarAsync<int>(
                "INSERT INTO clocks (name, color_hex) VALUES (@Name, @ColorHex); SELECT last_insert_rowid();",
                clock, transaction);
        }
        else
        {
            await connection.ExecuteAsync(
                "UPDATE clocks SET name = @Name, color_hex = @ColorHex WHERE id = @Id;", clock, transaction);
            await connection.ExecuteAsync(
                "DELETE FROM clock_items WHERE clock_id = @Id;", new { clock.Id }, transaction);
        }

        // Each slot's ClockId, Position and Id are written back onto the objects passed in. For
        // example, three slots get positions 0, 1 and 2 whatever positions they had before.
        for (var i = 0; i < clock.Items.Count; i++)
        {
            var item = clock.Items[i];
            item.ClockId = clock.Id;
            item.Position = i;
            item.Id = await connection.ExecuteScalarAsync<int>(
                """
                INSERT INTO clock_items (clock_id, position, kind, category_id, folder_path, track_id, label)
                VALUES (@ClockId, @Position, @Kind, @CategoryId, @FolderPath, @TrackId, @Label);
                SELECT last_insert_rowid();
                """, item, transaction);
        }
        transaction.Commit();
        return clock.Id;
    }

    /// <summary>
    /// Deletes only from clocks; this method issues no delete for clock_items or programs. Programs
    /// whose clock row is gone come back from GetProgramsAsync with a null ClockName.
    /// </summary>
    public async Task DeleteClockAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync("DELETE FROM clocks WHERE id = @id;", new { id });
    }

    public async Task<IReadOnlyList<RadioProgram>> GetProgramsAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Multi-mapping splits off weekdays_mask as a long so it can be turned into the Weekdays
        // set instead of being mapped onto a property.
        var rows = await connection.QueryAsync<RadioProgram, long, RadioProgram>(
            """
            SELECT p.id AS Id, p.name AS Name, p.clock_id AS ClockId, k.name AS ClockName, p.start_hour AS StartHour,
                   p.end_hour AS EndHour, p.color_hex AS ColorHex, p.enabled AS Enabled, p.weekdays_mask AS WeekdaysMask
            FROM programs p
            LEFT JOIN clocks k ON k.id = p.clock_id
            ORDER BY p.start_hour, p.name COLLATE NOCASE;
            """,
            (program, mask) =>
            {
                // Bit n stands for DayOfWeek value n, where Sunday is 0 and Saturday is 6. For
                // example, mask 62 (0b0111110) gives Monday through Friday, and 0 gives an empty
                // set.
                program.Weekdays = Enum.GetValues<DayOfWeek>().Where(d => (mask & (1 << (int)d)) != 0).ToHashSet();
                return program;
            }, splitOn: "WeekdaysMask");
        return rows.ToList();
    }

    public async Task<int> SaveProgramAsync(RadioProgram program)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // WeekdaysMask is the OR of 1 << day over the set. For example, {Saturday, Sunday} gives
        // 64 | 1 = 65, and an empty set gives 0.
        var args = new
        {
            program.Id, program.Name, program.ClockId, program.StartHour, program.EndHour, program.ColorHex,
            program.Enabled, WeekdaysMask = program.Weekdays.Aggregate(0, (mask, d) => mask | (1 << (int)d)),
        };
        // Id 0 means a new program: the row is inserted and its id written back. Any other Id is
        // updated in place, and an unknown Id changes nothing.
        if (program.Id == 0)
        {
            program.Id = await connection.ExecuteScalarAsync<int>(
                """
                INSERT INTO programs (name, clock_id, start_hour, end_hour, weekdays_mask, color_hex, enabled)
                VALUES (@Name, @ClockId, @StartHour, @EndHour, @WeekdaysMask, @ColorHex, @Enabled);
                SELECT last_insert_rowid();
                """, args);
            return program.Id;
        }
        await connection.ExecuteAsync(
            """
            UPDATE programs SET name = @Name, clock_id = @ClockId, start_hour = @StartHour, end_hour = @EndHour,
                weekdays_mask = @WeekdaysMask, color_hex = @ColorHex, enabled = @Enabled
            WHERE id = @Id;
            """, args);
        return program.Id;
    }

    public async Task DeleteProgramAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync("DELETE FROM programs WHERE id = @id;", new { id });
    }
}
