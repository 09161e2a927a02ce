/*
 * Keeps one cached licence token in license_cache under the fixed key id = 1. Saving writes that
 * row, reading returns it or null, and clearing empties the table. Each call opens and disposes
 * its own connection.
 */
using Dapper;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data.Repositories;

/// <summary>The last validated licence token, kept in a single row.</summary>
public class LicenseCacheRepository : ILicenseCacheRepository
{
    private readonly ISqliteConnectionFactory _connectionFactory;

    public LicenseCacheRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns null when no row with id 1 exists, for example before the first save or after
    /// ClearAsync.
    /// </summary>
    public async Task<CachedLicenseToken?> GetAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        return await connection.QuerySingleOrDefaultAsync<CachedLicenseToken>(
            """
            SELECT installation_id AS InstallationId, license_id AS LicenseId, plan AS Plan,
                   features_json AS FeaturesJson, issued_at AS IssuedAt, expires_at AS ExpiresAt,
                   offline_valid_until AS OfflineValidUntil, last_validated_at AS LastValidatedAt,
                   token_blob AS TokenBlob, signature AS Signature
            FROM license_cache WHERE id = 1;
            """);
    }

    /// <summary>
    /// With id fixed at 1, INSERT OR REPLACE makes the new token take the place of the row that
    /// GetAsync reads. Every column is taken from the token, including nulls.
    /// </summary>
    public async Task SaveAsync(CachedLicenseToken token)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync(
            """
            INSERT OR REPLACE INTO license_cache (id, installation_id, license_id, plan, features_json, issued_at,
                expires_at, offline_valid_until, last_validated_at, token_blob, signature)
            VALUES (1, @InstallationId, @LicenseId, @Plan, @FeaturesJson, @IssuedAt, @ExpiresAt, @OfflineValidUntil,
                @LastValidatedAt, @TokenBlob, @Signature);
            """, token);
    }

    /// <summary>
    /// Deletes every row in the table, not only id 1, so GetAsync returns null afterwards.
    /// </summary>
    public async Task ClearAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync("DELETE FROM license_cache;");
    }
}
