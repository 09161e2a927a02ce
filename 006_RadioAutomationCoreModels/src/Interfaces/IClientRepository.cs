/*
 * Client storage: list, add returning an int, update, and soft delete by id.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IClientRepository
{
    Task<IReadOnlyList<Client>> GetAllAsync();
    Task<int> AddAsync(Client client);
    Task UpdateAsync(Client client);
    Task SoftDeleteAsync(int id);
}
