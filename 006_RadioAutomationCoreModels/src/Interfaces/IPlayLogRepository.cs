/*
 * Appends play-log entries and queries them; every query filter is optional and defaults to null.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IPlayLogRepository
{
    Task AddAsync(PlayLogEntry entry);
    Task<IReadOnlyList<PlayLogEntry>> QueryAsync(DateTime? from = null, DateTime? to = null, int? clientId = null, int? campaignId = null, string? itemType = null);
}
