/*
 * Reads and writes cart banks and carts in SQLite through Dapper, opening one connection per call.
 * Carts are read with their track's columns appended and split into a Cart and its Track.
 * UpsertCartAsync chooses insert or update from the cart's Id. Bank deletion skips the system bank
 * through a condition in the SQL, and the row count tells the caller whether anything was deleted.
 */
using Dapper;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data.Repositories;

public class CartRepository : ICartRepository
{
    /// <summary>
    /// The LEFT JOINs keep carts with no track or category; the track columns come last so the
    /// split on Id can give them to the Track.
    /// </summary>
    private const string SelectCarts = $"""
        SELECT k.id AS Id, k.bank_id AS BankId, k.slot_number AS SlotNumber, k.name AS Name, k.track_id AS TrackId,
               k.color_hex AS ColorHex, k.hotkey AS Hotkey, k.loop_enabled AS LoopEnabled, k.fade_in_ms AS FadeInMs,
               k.fade_out_ms AS FadeOutMs, k.volume_db AS VolumeDb,
               {TrackRepository.Columns}
        FROM carts k
        LEFT JOIN tracks t ON t.id = k.track_id
        LEFT JOIN categories c ON c.id = t.category_id
        """;

    private readonly ISqliteConnectionFactory _connectionFactory;

    public CartRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<CartBank>> GetBanksAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Ordered by sort_order, with id breaking ties.
        var rows = await connection.QueryAsync<CartBank>(
            "SELECT id AS Id, name AS Name, sort_order AS SortOrder, is_system AS IsSystem FROM cart_banks ORDER BY sort_order, id;");
        return rows.ToList();
    }

    public async Task<int> AddBankAsync(CartBank bank)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // The new bank's id comes from last_insert_rowid on the same connection and is written
        // back to the bank.
        bank.Id = await connection.ExecuteScalarAsync<int>(
            "INSERT INTO cart_banks (name, sort_order, is_system) VALUES (@Name, @SortOrder, @IsSystem); SELECT last_insert_rowid();",
            bank);
        return bank.Id;
    }

    public async Task RenameBankAsync(int bankId, string name)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Renames by id without looking at is_system, so the system bank can be renamed.
        await connection.ExecuteAsync("UPDATE cart_banks SET name = @name WHERE id = @bankId;", new { bankId, name });
    }

    /// <summary>Deletes a user bank with its carts; the system bank (GERAL) stays and gives false.</summary>
    public async Task<bool> DeleteBankAsync(int bankId)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // The is_system = 0 condition leaves the system bank untouched; the result is also false
        // when no bank has that id.
        return await connection.ExecuteAsync(
            "DELETE FROM cart_banks WHERE id = @bankId AND is_system = 0;", new { bankId }) > 0;
    }

    public async Task<IReadOnlyList<Cart>> GetCartsByBankAsync(int bankId)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Carts come back in slot order, then by id when two share a slot.
        var rows = await connection.QueryAsync<Cart, Track, Cart>(
            $"{SelectCarts} WHERE k.bank_id = @bankId ORDER BY k.slot_number, k.id;",
            (cart, track) => { cart.Track = track; return cart; },
            new { bankId }, splitOn: "Id");
        return rows.ToList();
    }

    public async Task<Cart?> GetCartAsync(int cartId)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<Cart, Track, Cart>(
            $"{SelectCarts} WHERE k.id = @cartId;",
            (cart, track) => { cart.Track = track; return cart; },
            new { cartId }, splitOn: "Id");
        // Null when no cart has that id.
        return rows.FirstOrDefault();
    }

    /// <summary>A cart with Id 0 (an empty slot) is inserted and gets its Id; otherwise it is updated.</summary>
    public async Task UpsertCartAsync(Cart cart)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Id 0 marks a cart never stored; any other value is treated as an existing row.
        if (cart.Id == 0)
        {
            // The generated id is written back so later saves of the same cart go to the update
            // branch.
            cart.Id = await connection.ExecuteScalarAsync<int>(
                """
                INSERT INTO carts (bank_id, slot_number, name, track_id, color_hex, hotkey, loop_enabled, fade_in_ms,
                    fade_out_ms, volume_db)
                VALUES (@BankId, @SlotNumber, @Name, @TrackId, @ColorHex, @Hotkey, @LoopEnabled, @FadeInMs,
                    @FadeOutMs, @VolumeDb);
                SELECT last_insert_rowid();
                """, cart);
            // Returns so the freshly inserted cart is not also run through the update.
            return;
        }
        // Overwrites every column, bank and slot included, for the row with this Id.
        await connection.ExecuteAsync(
            """
            UPDATE carts SET bank_id = @BankId, slot_number = @SlotNumber, name = @Name, track_id = @TrackId,
                color_hex = @ColorHex, hotkey = @Hotkey, loop_enabled = @LoopEnabled, fade_in_ms = @FadeInMs,
                fade_out_ms = @FadeOutMs, volume_db = @VolumeDb
            WHERE id = @Id;
            """, cart);
    }

    public async Task DeleteCartAsync(int cartId)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        await connection.ExecuteAsync("DELETE FROM carts WHERE id = @cartId;", new { cartId });
    }
}
