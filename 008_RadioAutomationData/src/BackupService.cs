/*
 * Copies the live SQLite database into a timestamped file in the backups folder with SQLite's
 * online backup, then records the copy in the backups table. CreateBackupAsync runs three steps in
 * order: the copy, the history insert, and, only for kinds starting with "automatico_", the
 * pruning. Because the insert comes before pruning, the new backup counts as one of the retained
 * copies. GetHistoryAsync reads the same table back, newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data;

public class BackupService : IBackupService
{
    /// <summary>
    /// Limit per kind: rows past the newest 14 by created_at are removed, and so are their files.
    /// </summary>
    private const int MaxAutomaticBackupsRetained = 14;

    private readonly ISqliteConnectionFactory _connectionFactory;
    private readonly string _backupsDirectory;

    public BackupService(ISqliteConnectionFactory connectionFactory, string backupsDirectory)
    {
        _connectionFactory = connectionFactory;
        _backupsDirectory = backupsDirectory;
        // The folder is created here, so the first backup never hits a missing directory.
        Directory.CreateDirectory(_backupsDirectory);
    }

    public async Task<string> CreateBackupAsync(string kind)
    {
        // The name has one-second resolution, so two backups of the same kind in the same second
        // get the same path.
        var fileName = $"backup-{kind}-{DateTime.Now:yyyyMMdd-HHmmss}.db";
        var destinationPath = Path.Combine(_backupsDirectory, fileName);

        using (var source = _connectionFactory.CreateOpenConnection())
        using (var destination = new SqliteConnection($"Data Source={destinationPath}"))
        {
            destination.Open();
            // The backup runs from the open source into the new file; the file size is read only
            // after both connections are disposed.
            source.BackupDatabase(destination);
        }

        var size = new FileInfo(destinationPath).Length;

        await using (var connection = _connectionFactory.CreateOpenConnection())
        {
            // Status is always 'ok' here, because a failed copy throws before this line and writes
            // no row.
            await connection.ExecuteAsync(
                "INSERT INTO backups (kind, file_path, size_bytes, status) VALUES (@Kind, @Path, @Size, 'ok');",
                new { Kind = kind, Path = destinationPath, Size = size });
        }

        // The prefix check is ordinal and case-sensitive; backups of any other kind are never
        // pruned.
        if (kind.StartsWith("automatico_", StringComparison.Ordinal))
        {
            await PruneOldAutomaticBackupsAsync(kind);
        }

        return destinationPath;
    }

    public async Task<IReadOnlyList<BackupRecord>> GetHistoryAsync()
    {
        await using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<BackupRecord>(
            @"SELECT id AS Id, kind AS Kind, file_path AS FilePath, size_bytes AS SizeBytes,
       status AS Status, created_at AS CreatedAt
FROM backups ORDER BY created_at DESC;");
        return rows.ToList();
    }

    private async Task PruneOldAutomaticBackupsAsync(string kind)
    {
        await using var connection = _connectionFactory.CreateOpenConnection();
        // In SQLite a negative LIMIT means no limit, so this returns every row after the newest
        // 14; for example, 16 rows of a kind yield the 2 oldest.
        var stale = await connection.QueryAsync<(int Id, string FilePath)>(
            @"SELECT id AS Id, file_path AS FilePath FROM backups
WHERE kind = @Kind
ORDER BY created_at DESC
LIMIT -1 OFFSET @Keep;",
            new { Kind = kind, Keep = MaxAutomaticBackupsRetained });

        foreach (var (id, filePath) in stale)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (IOException)
            {
                // Arquivo em uso momentaneamente (ex.: leitura concorrente). Segue e remove o registro.
            }

            // Only IOException is caught; any other exception from File.Delete ends the loop, and
            // the remaining stale rows wait for the next automatic backup.
            await connection.ExecuteAsync("DELETE FROM backups WHERE id = @Id;", new { Id = id });
        }
    }
}
