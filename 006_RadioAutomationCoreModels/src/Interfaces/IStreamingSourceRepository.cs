/*
 * Streaming source storage: all sources, outputs only, lookup by id that may return null, upsert
 * returning an int, and delete.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IStreamingSourceRepository
{
    Task<IReadOnlyList<StreamingSource>> GetAllAsync();
    Task<IReadOnlyList<StreamingSource>> GetOutputsAsync();
    Task<StreamingSource?> GetByIdAsync(int id);
    Task<int> UpsertAsync(StreamingSource source);
    Task DeleteAsync(int id);
}
