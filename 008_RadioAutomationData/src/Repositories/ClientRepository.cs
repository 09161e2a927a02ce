/*
 * Keeps client records in the clients table with Dapper. Reads skip rows flagged deleted, and
 * inserts write the new row id back onto the client that was passed in. Deleting only sets the
 * flag, so play-log queries that join clients by id can still read the name.
 */
using Dapper;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data.Repositories;

public class ClientRepository : IClientRepository
{
    private readonly ISqliteConnectionFactory _connectionFactory;

    public ClientRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>Clients not marked deleted, by name.</summary>
    public async Task<IReadOnlyList<Client>> GetAllAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<Client>(
            """
            SELECT id AS Id, name AS Name, company AS Company, document AS Document, phone AS Phone,
                   whatsapp AS Whatsapp, email AS Email, ramo AS Ramo, notes AS Notes, is_deleted AS IsDeleted,
                   created_at AS CreatedAt
            FROM clients WHERE is_deleted = 0 ORDER BY name COLLATE NOCASE;
            """);
        return rows.ToList();
    }

    /// <summary>
    /// The INSERT and SELECT last_insert_rowid() run as one command on the same connection, so the
    /// scalar is this insert's rowid. The id is both stored on the client and returned. is_deleted
    /// and created_at are not supplied here.
    /// </summary>
    public async Task<int> AddAsync(Client client)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        client.Id = await connection.ExecuteScalarAsync<int>(
            """
            INSERT INTO clients (name, company, document, phone, whatsapp, email, ramo, notes)
            VALUES (@Name, @Company, @Document, @Phone, @Whatsapp, @Email, @Ramo, @Notes);
            SELECT last_insert_rowid();
            """, client);
        return client.Id;
    }

    /// <summary>
    /// Overwrites every editable field by Id but leaves is_deleted and created_at alone, so
    /// updating a soft-deleted client does not bring it back. An unknown Id updates nothing and
    /// raises no error.
    /// </summary>
    public async Task UpdateAsync(Client client)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync(
            """
            UPDATE clients SET name = @Name, company = @Company, document = @Document, phone = @Phone,
                whatsapp = @Whatsapp, email = @Email, ramo = @Ramo, notes = @Notes
            WHERE id = @Id;
            """, client);
    }

    /// <summary>
    /// Once flagged, the client is hidden from GetAllAsync. Repeating the call, or passing an
    /// unknown id, changes nothing further.
    /// </summary>
    public async Task SoftDeleteAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync("UPDATE clients SET is_deleted = 1 WHERE id = @id;", new { id });
    }
}
