/*
 * Data for one backup file: its kind, path, size in bytes, creation time and status text.
 */
namespace RadioAutomation.Core.Models;

public class BackupRecord
{
    public int Id { get; set; }
    public string Kind { get; set; } = "manual";
    public string FilePath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Status { get; set; } = "ok";
}
