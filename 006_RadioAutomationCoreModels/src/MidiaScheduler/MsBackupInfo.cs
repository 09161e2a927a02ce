/*
 * Describes one backup file: its path, creation time, size and reason.
 */
namespace RadioAutomation.Core.Models.MidiaScheduler;

public record MsBackupInfo(string Path, DateTime CreatedAt, long SizeBytes, string Reason);
