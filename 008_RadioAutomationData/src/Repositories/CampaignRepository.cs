/*
 * Reads and writes campaigns and their spots in SQLite through Dapper. Each method opens its own
 * connection and disposes it when done. A campaign's time windows live as JSON text in one column:
 * Params serializes them on write, and QueryCampaignsAsync maps the last selected column as a
 * separate string and deserializes it into the campaign. Spots are read with their track's columns
 * appended, and Dapper splits the row between the spot and the Track.
 */
using System.Text.Json;
using Dapper;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data.Repositories;

/// <summary>Commercial campaigns (contracts) and their spots. Time windows are kept as JSON.</summary>
public class CampaignRepository : ICampaignRepository
{
    /// <summary>
    /// TimeWindowsJson must stay the last column, because QueryCampaignsAsync splits the row there;
    /// the LEFT JOIN keeps campaigns whose client row is missing, with ClientName and ClientRamo
    /// null.
    /// </summary>
    private const string SelectCampaigns = """
        SELECT k.id AS Id, k.client_id AS ClientId, k.name AS Name, k.start_date AS StartDate, k.end_date AS EndDate,
               k.insertions_contracted_total AS InsertionsContractedTotal, k.distribution_mode AS DistributionMode,
               k.weekdays_mask AS WeekdaysMask, k.min_interval_minutes AS MinIntervalMinutes, k.active AS Active,
               k.created_at AS CreatedAt, cl.name AS ClientName, cl.ramo AS ClientRamo,
               k.time_windows AS TimeWindowsJson
        FROM campaigns k
        LEFT JOIN clients cl ON cl.id = k.client_id
        """;

    /// <summary>
    /// The track columns follow all the spot columns so the split on Id in GetSpotsAsync can give
    /// them to the Track; the LEFT JOINs keep a spot even when its track or category is missing.
    /// </summary>
    private const string SelectSpots = $"""
        SELECT s.id AS Id, s.campaign_id AS CampaignId, s.track_id AS TrackId, s.insertions_per_day AS InsertionsPerDay,
               s.priority AS Priority, s.valid_from AS ValidFrom, s.valid_until AS ValidUntil,
               s.is_temporary AS IsTemporary, s.replaces_spot_id AS ReplacesSpotId,
               {TrackRepository.Columns}
        FROM commercial_spots s
        LEFT JOIN tracks t ON t.id = s.track_id
        LEFT JOIN categories c ON c.id = t.category_id
        """;

    /// <summary>
    /// SET list for UpdateSpotAsync; campaign_id is not in it, so an update never moves a spot to
    /// another campaign.
    /// </summary>
    private const string SpotValues = """
        track_id = @TrackId, insertions_per_day = @InsertionsPerDay, priority = @Priority, valid_from = @ValidFrom,
        valid_until = @ValidUntil, is_temporary = @IsTemporary, replaces_spot_id = @ReplacesSpotId
        """;

    private readonly ISqliteConnectionFactory _connectionFactory;

    public CampaignRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<Campaign>> GetAllAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Newest start first; campaigns starting the same day are ordered by name ignoring case.
        return await QueryCampaignsAsync(connection, $"{SelectCampaigns} ORDER BY k.start_date DESC, k.name COLLATE NOCASE;", null);
    }

    /// <summary>Active campaigns whose period (start and end dates inclusive) holds the given day.</summary>
    public async Task<IReadOnlyList<Campaign>> GetActiveAsync(DateTime date)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // date() compares calendar days only, so a campaign ending on the given day still matches
        // at any hour of that day.
        return await QueryCampaignsAsync(connection,
            $"""
            {SelectCampaigns}
            WHERE k.active = 1 AND date(k.start_date) <= date(@date) AND date(k.end_date) >= date(@date)
            ORDER BY k.start_date, k.id;
            """, new { date });
    }

    public async Task<int> AddAsync(Campaign campaign)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // The insert and last_insert_rowid run in one command on the same connection, so the new
        // row's id is written back into the campaign and returned.
        campaign.Id = await connection.ExecuteScalarAsync<int>(
            """
            INSERT INTO campaigns (client_id, name, start_date, end_date, insertions_contracted_total, distribution_mode,
                weekdays_mask, time_windows, min_interval_minutes, active)
            VALUES (@ClientId, @Name, @StartDate, @EndDate, @InsertionsContractedTotal, @DistributionMode,
                @WeekdaysMask, @TimeWindows, @MinIntervalMinutes, @Active);
            SELECT last_insert_rowid();
            """, Params(campaign));
        return campaign.Id;
    }

    public async Task UpdateAsync(Campaign campaign)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Rewrites every column for the row with the campaign's Id; an unknown Id changes nothing
        // and raises no error.
        await connection.ExecuteAsync(
            """
            UPDATE campaigns SET client_id = @ClientId, name = @Name, start_date = @StartDate, end_date = @EndDate,
                insertions_contracted_total = @InsertionsContractedTotal, distribution_mode = @DistributionMode,
                weekdays_mask = @WeekdaysMask, time_windows = @TimeWindows, min_interval_minutes = @MinIntervalMinutes,
                active = @Active
            WHERE id = @Id;
            """, Params(campaign));
    }

    public async Task DeleteAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync("DELETE FROM campaigns WHERE id = @id;", new { id });
    }

    public async Task<IReadOnlyList<CommercialSpot>> GetSpotsAsync(int campaignId)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Each row becomes a spot with its Track attached, ordered by priority, then id.
        var rows = await connection.QueryAsync<CommercialSpot, Track, CommercialSpot>(
            $"{SelectSpots} WHERE s.campaign_id = @campaignId ORDER BY s.priority, s.id;",
            (spot, track) => { spot.Track = track; return spot; },
            new { campaignId }, splitOn: "Id");
        return rows.ToList();
    }

    public async Task<int> AddSpotAsync(CommercialSpot spot)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Same insert-then-last_insert_rowid pattern as AddAsync, with the spot itself as the
        // parameter object.
        spot.Id = await connection.ExecuteScalarAsync<int>(
            """
            INSERT INTO commercial_spots (campaign_id, track_id, insertions_per_day, priority, valid_from, valid_until,
                is_temporary, replaces_spot_id)
            VALUES (@CampaignId, @TrackId, @InsertionsPerDay, @Priority, @ValidFrom, @ValidUntil, @IsTemporary,
                @ReplacesSpotId);
            SELECT last_insert_rowid();
            """, spot);
        return spot.Id;
    }

    public async Task UpdateSpotAsync(CommercialSpot spot)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Changes only the columns in SpotValues.
        await connection.ExecuteAsync($"UPDATE commercial_spots SET {SpotValues} WHERE id = @Id;", spot);
    }

    public async Task DeleteSpotAsync(int spotId)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync("DELETE FROM commercial_spots WHERE id = @spotId;", new { spotId });
    }

    private static async Task<IReadOnlyList<Campaign>> QueryCampaignsAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection, string sql, object? args)
    {
        // The second mapped type is the raw TimeWindowsJson text; a stored JSON null gives an
        // empty list instead of null.
        var rows = await connection.QueryAsync<Campaign, string, Campaign>(sql, (campaign, windows) =>
        {
            campaign.TimeWindows = JsonSerializer.Deserialize<List<TimeWindow>>(windows) ?? [];
            return campaign;
        }, args, splitOn: "TimeWindowsJson");
        return rows.ToList();
    }

    /// <summary>
    /// Flattens the campaign into parameters with TimeWindows turned into JSON text; Id is included
    /// for UPDATE's WHERE clause.
    /// </summary>
    private static object Params(Campaign c) => new
    {
        c.Id, c.ClientId, c.Name, c.StartDate, c.EndDate, c.InsertionsContractedTotal, c.DistributionMode,
        c.WeekdaysMask, TimeWindows = JsonSerializer.Serialize(c.TimeWindows), c.MinIntervalMinutes, c.Active,
    };
}
