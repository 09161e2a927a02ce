/*
 * Stores scheduler definitions and the dated occurrences generated from them. Definition reads
 * build a display name by left-joining playlists, sequence lists and tracks on the same target_id
 * and choosing one by item type. That choice needs the three type values bound as parameters on
 * every such query. Occurrence reads join each occurrence to its definition and multi-map both
 * into one object. Editing a definition removes only its pending occurrences, in the same
 * transaction, and leaves occurrences in other states.
 */
using Dapper;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data.Repositories;

public class SchedulerRepository : ISchedulerRepository
{
    /// <summary>Definition columns over <c>scheduler_definitions d</c>; TargetName is the name of
    /// the list, sequence list or track the definition points at.</summary>
    private const string DefinitionColumns = """
        d.id AS Id, d.name AS Name, d.item_type AS ItemType, d.target_id AS TargetId, d.target_payload AS TargetPayload,
        d.recurrence_type AS RecurrenceType, d.recurrence_config AS RecurrenceConfig, d.start_time AS StartTime,
        d.is_hard_time AS IsHardTime, d.own_window AS OwnWindow, d.max_delay_minutes AS MaxDelayMinutes,
        d.priority AS Priority, d.enabled AS Enabled, d.valid_from AS ValidFrom, d.valid_until AS ValidUntil,
        d.event_group AS EventGroup, d.created_at AS CreatedAt, d.updated_at AS UpdatedAt,
        d.lock_player_controls AS LockPlayerControls,
        CASE WHEN d.item_type IN (@PlaylistType, @BlockType) THEN p.name
             WHEN d.item_type = @SequenceType THEN s.name
             ELSE t.title END AS TargetName
        """;

    /// <summary>
    /// All three joins use target_id, so one row may match a playlist, a sequence list and a track
    /// at once; only the CASE decides which name is shown.
    /// </summary>
    private const string DefinitionJoins = """
        LEFT JOIN playlists p ON p.id = d.target_id
        LEFT JOIN seq_lists s ON s.id = d.target_id
        LEFT JOIN tracks t ON t.id = d.target_id
        """;

    /// <summary>
    /// Occurrence columns come first and definition columns follow, starting with d.id AS Id, which
    /// is where QueryOccurrencesAsync splits each row. The inner join drops occurrences whose
    /// definition row no longer exists.
    /// </summary>
    private const string SelectOccurrences = $"""
        SELECT o.id AS Id, o.definition_id AS DefinitionId, o.occurrence_at AS OccurrenceAt, o.status AS Status,
               o.triggered_at AS TriggeredAt, o.created_at AS CreatedAt,
               {DefinitionColumns}
        FROM scheduler_occurrences o
        JOIN scheduler_definitions d ON d.id = o.definition_id
        {DefinitionJoins}
        """;

    /// <summary>
    /// SET list used by UpdateDefinitionAsync. created_at is not listed, so it keeps its stored
    /// value, and updated_at is set in the UPDATE statement itself.
    /// </summary>
    private const string DefinitionValues = """
        name = @Name, item_type = @ItemType, target_id = @TargetId, target_payload = @TargetPayload,
        recurrence_type = @RecurrenceType, recurrence_config = @RecurrenceConfig, start_time = @StartTime,
        is_hard_time = @IsHardTime, own_window = @OwnWindow, max_delay_minutes = @MaxDelayMinutes,
        priority = @Priority, enabled = @Enabled, valid_from = @ValidFrom, valid_until = @ValidUntil,
        event_group = @EventGroup, lock_player_controls = @LockPlayerControls
        """;

    /// <summary>
    /// Parameter bag holding the three enum values the TargetName CASE compares against.
    /// GetDefinitionsAsync passes it whole, and QueryOccurrencesAsync merges it with each call's
    /// own arguments.
    /// </summary>
    private static readonly object TargetTypes = new
    {
        PlaylistType = SchedulerItemType.Playlist,
        BlockType = SchedulerItemType.Block,
        SequenceType = SchedulerItemType.Sequence,
    };

    private readonly ISqliteConnectionFactory _connectionFactory;

    /// <summary>
    /// Registers TimeSpanHandler in Dapper's process-wide type-handler registry the first time this
    /// class is used. From then on it also covers TimeSpan parameters and columns in every other
    /// repository's queries.
    /// </summary>
    static SchedulerRepository()
    {
        SqlMapper.AddTypeHandler(new TimeSpanHandler());
    }

    public SchedulerRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<SchedulerDefinition>> GetDefinitionsAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<SchedulerDefinition>(
            $"SELECT {DefinitionColumns} FROM scheduler_definitions d {DefinitionJoins} ORDER BY d.start_time, d.id;",
            TargetTypes);
        return rows.ToList();
    }

    public async Task<int> AddDefinitionAsync(SchedulerDefinition definition)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // created_at and updated_at are not supplied here. The new rowid is written to
        // definition.Id and returned.
        definition.Id = await connection.ExecuteScalarAsync<int>(
            """
            INSERT INTO scheduler_definitions (name, item_type, target_id, target_payload, recurrence_type,
                recurrence_config, start_time, is_hard_time, own_window, max_delay_minutes, priority, enabled,
                valid_from, valid_until, event_group, lock_player_controls)
            VALUES (@Name, @ItemType, @TargetId, @TargetPayload, @RecurrenceType, @RecurrenceConfig, @StartTime,
                @IsHardTime, @OwnWindow, @MaxDelayMinutes, @Priority, @Enabled, @ValidFrom, @ValidUntil,
                @EventGroup, @LockPlayerControls);
            SELECT last_insert_rowid();
            """, definition);
        return definition.Id;
    }

    /// <summary>Saves the definition and drops its pending occurrences, so the next regeneration
    /// creates them from the new time, recurrence and enabled state.</summary>
    public async Task UpdateDefinitionAsync(SchedulerDefinition definition)
    {
        // The update and the deletion of Pending occurrences commit together, so a failure leaves
        // both the old definition and its pending occurrences in place. updated_at is taken from
        // SQLite's local time.
        using var connection = _connectionFactory.CreateOpenConnection();
        using var transaction = connection.BeginTransaction();
        await connection.ExecuteAsync(
            $"UPDATE scheduler_definitions SET {DefinitionValues}, updated_at = datetime('now', 'localtime') WHERE id = @Id;",
            definition, transaction);
        await connection.ExecuteAsync(
            "DELETE FROM scheduler_occurrences WHERE definition_id = @Id AND status = @Pending;",
            new { definition.Id, Pending = SchedulerOccurrenceStatus.Pending }, transaction);
        transaction.Commit();
    }

    /// <summary>
    /// Deletes only the definition row; no statement here removes its occurrences. Because
    /// occurrence reads inner-join the definition, any occurrences left behind stop appearing.
    /// </summary>
    public async Task DeleteDefinitionAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync("DELETE FROM scheduler_definitions WHERE id = @id;", new { id });
    }

    public async Task AddOccurrenceAsync(SchedulerOccurrence occurrence)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // The id from last_insert_rowid is written onto the occurrence. Nothing here rejects a
        // second occurrence for the same definition and time; OccurrenceExistsAsync can check that
        // first.
        occurrence.Id = await connection.ExecuteScalarAsync<int>(
            """
            INSERT INTO scheduler_occurrences (definition_id, occurrence_at, status, triggered_at)
            VALUES (@DefinitionId, @OccurrenceAt, @Status, @TriggeredAt);
            SELECT last_insert_rowid();
            """, occurrence);
    }

    public async Task<bool> OccurrenceExistsAsync(int definitionId, DateTime occurrenceAt)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // occurrence_at is compared by equality, so only an identically stored value matches; a
        // time differing by a millisecond does not. The EXISTS result, 0 or 1, converts to bool.
        return await connection.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM scheduler_occurrences WHERE definition_id = @definitionId AND occurrence_at = @occurrenceAt);",
            new { definitionId, occurrenceAt });
    }

    public async Task<bool> AnyOccurrenceExistsForDefinitionAsync(int definitionId)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // True as soon as the definition has any occurrence, in any status.
        return await connection.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM scheduler_occurrences WHERE definition_id = @definitionId);",
            new { definitionId });
    }

    /// <summary>Pending occurrences of enabled definitions at or before <paramref name="now"/>,
    /// with their definition.</summary>
    public async Task<IReadOnlyList<SchedulerOccurrence>> GetDueOccurrencesAsync(DateTime now)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // The enabled check is on the definition, so pending occurrences of a disabled definition
        // stay pending and are returned again once it is re-enabled. For example, with now =
        // 12:00, a pending occurrence at 11:55 is returned and one at 12:05 is not.
        return await QueryOccurrencesAsync(connection,
            $"{SelectOccurrences} WHERE o.status = @Pending AND o.occurrence_at <= @now AND d.enabled = 1 ORDER BY o.occurrence_at, o.id;",
            new { now, Pending = SchedulerOccurrenceStatus.Pending });
    }

    public async Task<IReadOnlyList<SchedulerOccurrence>> GetUpcomingOccurrencesAsync(DateTime from, DateTime to)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Both bounds are inclusive, and there is no status or enabled filter, so occurrences in
        // any status are returned, including those of disabled definitions.
        return await QueryOccurrencesAsync(connection,
            $"{SelectOccurrences} WHERE o.occurrence_at >= @from AND o.occurrence_at <= @to ORDER BY o.occurrence_at, o.id;",
            new { from, to });
    }

    public async Task UpdateOccurrenceStatusAsync(int occurrenceId, SchedulerOccurrenceStatus status, DateTime? actualAt = null)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // A null actualAt keeps the existing triggered_at through COALESCE, so changing the status
        // without a time never erases a recorded trigger time.
        await connection.ExecuteAsync(
            "UPDATE scheduler_occurrences SET status = @status, triggered_at = COALESCE(@actualAt, triggered_at) WHERE id = @occurrenceId;",
            new { occurrenceId, status, actualAt });
    }

    private static async Task<IReadOnlyList<SchedulerOccurrence>> QueryOccurrencesAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection, string sql, object args)
    {
        // DynamicParameters starts from TargetTypes and then adds the call's own arguments, so the
        // CASE parameters are always bound. splitOn "Id" hands everything from the definition's Id
        // column onward to SchedulerDefinition.
        var parameters = new DynamicParameters(TargetTypes);
        parameters.AddDynamicParams(args);
        var rows = await connection.QueryAsync<SchedulerOccurrence, SchedulerDefinition, SchedulerOccurrence>(
            sql, (occurrence, definition) => { occurrence.Definition = definition; return occurrence; },
            parameters, splitOn: "Id");
        return rows.ToList();
    }
}
