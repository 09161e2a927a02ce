/*
 * Storage contract for cart banks and their carts. Banks can be listed, added with an int result,
 * renamed, or deleted with a bool result. Carts can be listed per bank, fetched (nullable),
 * upserted or deleted.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ICartRepository
{
    Task<IReadOnlyList<CartBank>> GetBanksAsync();
    Task<int> AddBankAsync(CartBank bank);
    Task RenameBankAsync(int bankId, string name);
    Task<bool> DeleteBankAsync(int bankId);
    Task<IReadOnlyList<Cart>> GetCartsByBankAsync(int bankId);
    Task<Cart?> GetCartAsync(int cartId);
    Task UpsertCartAsync(Cart cart);
    Task DeleteCartAsync(int cartId);
}
