/*
 * Records played items in play_log and reads them back with optional filters. Each entry carries
 * snapshots of title and artist, and optionally of client and campaign names. Because the query
 * joins clients and campaigns with left joins, entries that have no client or campaign, or whose
 * client or campaign row is gone, are still returned.
 */
using Dapper;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data.Repositories;

public class PlayLogRepository : IPlayLogRepository
{
    private readonly ISqliteConnectionFactory _connectionFactory;

    public PlayLogRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// The trailing SELECT runs in the same command on the same connection, so the rowid it yields
    /// is this insert's. That id is stored on the entry, and nothing is returned.
    /// </summary>
    public async Task AddAsync(PlayLogEntry entry)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        entry.Id = await connection.ExecuteScalarAsync<int>(
            """
            INSERT INTO play_log (played_at, item_type, track_id, cart_id, campaign_id, client_id, client_name,
                campaign_name, title_snapshot, artist_snapshot, duration_ms, source, status, operator_id)
            VALUES (@PlayedAt, @ItemType, @TrackId, @CartId, @CampaignId, @ClientId, @ClientName,
                @CampaignName, @TitleSnapshot, @ArtistSnapshot, @DurationMs, @Source, @Status, @OperatorId);
            SELECT last_insert_rowid();
            """, entry);
    }

    /// <summary>Entries in time order; every filter left null is not applied. Client and campaign
    /// names not stored with the entry come from the current client and campaign.</summary>
    public async Task<IReadOnlyList<PlayLogEntry>> QueryAsync(DateTime? from = null, DateTime? to = null,
        int? clientId = null, int? campaignId = null, string? itemType = null)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Each filter is written as "@param IS NULL OR …", so passing null turns it off. Both time
        // bounds are inclusive: with from = 10:00 and to = 11:00, an entry played exactly at 11:00
        // is kept. Ordering by id after played_at keeps entries with equal timestamps in insertion
        // order.
        var rows = await connection.QueryAsync<PlayLogEntry>(
            """
            SELECT l.id AS Id, l.played_at AS PlayedAt, l.item_type AS ItemType, l.track_id AS TrackId,
                   l.cart_id AS CartId, l.campaign_id AS CampaignId, l.client_id AS ClientId,
                   COALESCE(l.client_name, cl.name) AS ClientName, COALESCE(l.campaign_name, k.name) AS CampaignName,
                   l.title_snapshot AS TitleSnapshot, l.artist_snapshot AS ArtistSnapshot, l.duration_ms AS DurationMs,
                   l.source AS Source, l.status AS Status, l.operator_id AS OperatorId
            FROM play_log l
            LEFT JOIN clients cl ON cl.id = l.client_id
            LEFT JOIN campaigns k ON k.id = l.campaign_id
            WHERE (@from IS NULL OR l.played_at >= @from)
              AND (@to IS NULL OR l.played_at <= @to)
              AND (@clientId IS NULL OR l.client_id = @clientId)
              AND (@campaignId IS NULL OR l.campaign_id = @campaignId)
              AND (@itemType IS NULL OR l.item_type = @itemType)
            ORDER BY l.played_at, l.id;
            """, new { from, to, clientId, campaignId, itemType });
        return rows.ToList();
    }
}
