/*
 * Creates a backup for a given kind string and returns the backup history.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IBackupService
{
    Task<string> CreateBackupAsync(string kind);
    Task<IReadOnlyList<BackupRecord>> GetHistoryAsync();
}
