/*
 * Sequential list contract: list, get, save with a nullable id, and delete. It also reads stored
 * paths, resets the position and takes the next count tracks.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ISeqListService
{
    Task<IReadOnlyList<SeqList>> GetAllAsync();
    Task<SeqList?> GetAsync(int id);
    Task<IReadOnlyList<string>> ReadPathsAsync(int id);
    Task<SeqList> SaveAsync(int? id, string name, IReadOnlyList<string> paths);
    Task DeleteAsync(int id);
    Task ResetPositionAsync(int id);
    Task<IReadOnlyList<Track>> TakeNextAsync(int id, int count);
}
