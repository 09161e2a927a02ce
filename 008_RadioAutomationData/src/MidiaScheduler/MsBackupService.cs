/*
 * Creates, lists, checks and restores copies of the Mídia Scheduler SQLite database in a backup
 * folder, which by default is a "Backups" folder next to the database. CreateAsync copies the live
 * database through the SQLite backup API into a timestamped file and then prunes old copies. List
 * rebuilds each backup's time and reason from its file name alone, so the naming in CreateAsync
 * and the parsing in List must stay in step. RestoreAsync checks the file with ReadContents, takes
 * a safety copy, overwrites the live database in place, clears connection pools and reapplies
 * migrations.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using RadioAutomation.Core.Models.MidiaScheduler;

namespace RadioAutomation.Data.MidiaScheduler;

/// <summary>
/// Cópias de segurança da grade do Mídia Scheduler.
///
/// O banco é copiado com <see cref="SqliteConnection.BackupDatabase"/>, o caminho
/// sugerido pela documentação do Microsoft.Data.Sqlite: a cópia é consistente com
/// a conexão aberta, inclusive com WAL, e nunca pega o arquivo pela metade.
/// Restaurar substitui o conteúdo pelo backup preservando o caminho e as
/// conexões já abertas do aplicativo.
/// </summary>
public class MsBackupService
{
    /// Quantos backups ficam guardados; os mais antigos são apagados.
    public const int Keep = 30;

    private const string Prefix = "midia-scheduler_";
    /// <summary>
    /// The format is 17 characters wide, and List cuts exactly that many characters after the
    /// prefix to read the time back. The invariant culture keeps the digits and separators the same
    /// on any machine.
    /// </summary>
    private const string StampFormat = "yyyy-MM-dd_HHmmss";

    private readonly ISqliteConnectionFactory _connectionFactory;

    public MsBackupService(ISqliteConnectionFactory connectionFactory, string? backupFolder = null)
    {
        _connectionFactory = connectionFactory;
        // A relative DatabasePath is resolved first. "." is the fallback only when the database
        // file has no parent directory.
        BackupFolder = backupFolder ?? Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(connectionFactory.DatabasePath)) ?? ".", "Backups");
    }

    public string BackupFolder { get; }

    /// <summary>Momento do backup; injetável para reproduzir datas nos testes.</summary>
    public System.Func<System.DateTime> Clock { get; set; } = () => System.DateTime.Now;

    /// <summary>Copia o banco agora.</summary>
    public Task<MsBackupInfo> CreateAsync(string reason = "manual")
        => Task.Run(() =>
        {
            Directory.CreateDirectory(BackupFolder);
            var when = Clock();
            // The name is prefix, stamp, "_" and the cleaned reason. For example, "Antes de
            // Restaurar" ends up as "..._antes-de-restaurar.db".
            var path = Path.Combine(BackupFolder, $"{Prefix}{when.ToString(StampFormat, CultureInfo.InvariantCulture)}_{Clean(reason)}.db");
            var n = 2;
            // Two backups with the same reason in the same second would collide, so "-2", "-3" and
            // so on are appended until the name is free. List strips that numeric suffix again.
            while (File.Exists(path))
            {
                path = Path.Combine(BackupFolder, $"{Prefix}{when.ToString(StampFormat, CultureInfo.InvariantCulture)}_{Clean(reason)}-{n}.db");
                n++;
            }

            CopyDatabase(path);
            // Pruning runs after the copy, so the new file is counted among the Keep newest.
            Prune();
            return new MsBackupInfo(path, when, new FileInfo(path).Length, Clean(reason));
        });

    /// <summary>Backup se passou da hora do último ou se não há nenhum ainda.</summary>
    public async Task<MsBackupInfo?> EnsureDailyAsync()
    {
        var latest = List().FirstOrDefault();
        // A negative difference, when Clock is behind the latest stamp, also counts as recent. The
        // threshold is 20 hours, so a check run at about the same time each day still finds the
        // last copy old enough.
        if (latest is not null && Clock() - latest.CreatedAt < System.TimeSpan.FromHours(20))
        {
            return null;
        }

        return await CreateAsync("automatico");
    }

    /// <summary>Backups existentes, do mais novo ao mais antigo.</summary>
    public IReadOnlyList<MsBackupInfo> List()
    {
        if (!Directory.Exists(BackupFolder))
        {
            return System.Array.Empty<MsBackupInfo>();
        }

        var found = new List<MsBackupInfo>();
        foreach (var file in Directory.EnumerateFiles(BackupFolder, Prefix + "*.db"))
        {
            var name = Path.GetFileNameWithoutExtension(file)[Prefix.Length..];
            // Files whose names are too short or whose stamps don't parse are skipped. They
            // therefore never appear in the list and are never pruned.
            if (name.Length < StampFormat.Length
                || !System.DateTime.TryParseExact(name[..StampFormat.Length],
                    StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var created))
            {
                continue;
            }

            // Index 17 is the "_" separator, so the reason starts one character later.
            var reason = name.Length > StampFormat.Length + 1 ? name[(StampFormat.Length + 1)..] : "manual";
            var suffix = reason.LastIndexOf('-');
            // For example, "automatico-2" has its last '-' at index 10 and "2" parses, so the
            // reason becomes "automatico". Reasons starting with "antes-de" are left here and
            // normalised below.
            if (suffix > 0 && int.TryParse(reason[(suffix + 1)..], out _) && !reason.StartsWith("antes-de", System.StringComparison.Ordinal))
            {
                reason = reason[..suffix];
            }

            if (reason.StartsWith("antes-de-restaurar", System.StringComparison.Ordinal))
            {
                reason = "antes-de-restaurar";
            }

            found.Add(new MsBackupInfo(file, created, new FileInfo(file).Length, reason));
        }

        // Backups taken in the same second are ordered by full path in descending ordinal order,
        // which keeps the result deterministic.
        return found
            .OrderByDescending(b => b.CreatedAt)
            .ThenByDescending(b => b.Path, System.StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Trava de segurança antes de qualquer restauração.</summary>
    public MsBackupContents ReadContents(string path)
    {
        if (!File.Exists(path))
        {
            throw new InvalidDataException("O arquivo de backup não existe mais.");
        }

        try
        {
            using var connection = OpenReadOnly(path);
            // quick_check returns the single row "ok" when it finds nothing wrong. Any other text
            // means the file is damaged.
            if (!string.Equals(connection.ExecuteScalar<string>("PRAGMA quick_check;"), "ok", System.StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("O backup está danificado.");
            }

            var tables = connection.Query<string>(
                "SELECT name FROM sqlite_master WHERE type = 'table';")
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

            // A valid SQLite file without these two tables is rejected, so a foreign database
            // can't be restored over the grid.
            if (!tables.Contains("ms_block_templates") || !tables.Contains("ms_sources"))
            {
                throw new InvalidDataException("Este arquivo não é um backup do Mídia Scheduler.");
            }

            System.DateTime? updatedAt = null;
            if (tables.Contains("settings"))
            {
                // The text is read as UTC and converted to local time. If it doesn't parse,
                // updatedAt stays null and no error is raised.
                var raw = connection.ExecuteScalar<string?>("SELECT MAX(updated_at) FROM settings;");
                if (raw is not null
                    && System.DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    updatedAt = parsed.ToLocalTime();
                }
            }

            // Tables missing from an older backup count as 0 instead of failing. The table name
            // goes straight into the SQL, and here it is only ever called with constant names.
            int Count(string table, string where = "") => tables.Contains(table)
                ? connection.ExecuteScalar<int>($"SELECT COUNT(*) FROM {table} {where};")
                : 0;

            return new MsBackupContents(
                Count("ms_sources", "WHERE template_id IS NULL"),
                Count("ms_block_templates"),
                Count("ms_program_models"),
                Count("ms_events"),
                Count("ms_grids"),
                updatedAt);
        }
        catch (SqliteException exception)
        {
            throw new InvalidDataException("Este arquivo não é um banco do Mídia Scheduler ou está danificado.", exception);
        }
    }

    /// <summary>
    /// Guarda o que está agora antes de trocar, aplica o backup e confere as
    /// migrations — backup de versão antiga precisa receber as colunas novas.
    /// </summary>
    public async Task<MsBackupInfo> RestoreAsync(string path)
    {
        // Validation comes first, so a bad file throws before any safety copy is made or the live
        // database is touched.
        ReadContents(path);
        var safety = await CreateAsync("antes-de-restaurar");

        await Task.Run(() =>
        {
            using (var source = OpenReadOnly(path))
            using (var destination = _connectionFactory.CreateOpenConnection())
            {
                // The live file is overwritten through an open connection, so its path stays the
                // same for the rest of the application.
                source.BackupDatabase(destination);
            }

            // Conexões ociosas poderiam reabrir arquivos antigos do WAL.
            SqliteConnection.ClearAllPools();
            // Migrations run on the restored data so that tables and columns the backup lacks are
            // added.
            new MigrationRunner(_connectionFactory, MigrationRunner.MidiaSchedulerMigrations).ApplyPendingMigrations();
        });

        return safety;
    }

    /// <summary>Exporta a grade para um arquivo escolhido; nada do que está é alterado.</summary>
    public Task ExportCopyAsync(string targetPath)
        => Task.Run(() =>
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(targetPath));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Any existing target is deleted, so the export always starts from a new file.
            if (File.Exists(targetPath))
            {
                File.Delete(targetPath);
            }

            CopyDatabase(targetPath);
        });

    private void CopyDatabase(string targetPath)
    {
        using var source = _connectionFactory.CreateOpenConnection();
        var target = new SqliteConnectionStringBuilder
        {
            DataSource = targetPath,
            Pooling = false
        };
        using var destination = new SqliteConnection(target.ConnectionString);
        destination.Open();
        source.BackupDatabase(destination);
        // Arquivo único pronto para copiar: o modo WAL deixaria arquivos -wal/-shm ao lado.
        destination.Execute("PRAGMA journal_mode = DELETE;");
    }

    private void Prune()
    {
        // List is newest first, so skipping Keep leaves the 30 most recent. A file that can't be
        // deleted is left for the next prune.
        foreach (var old in List().Skip(Keep))
        {
            try
            {
                File.Delete(old.Path);
            }
            catch (IOException)
            {
            }
            catch (System.UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// The caller owns and must dispose the returned connection. Read-only mode means the checks
    /// can't modify the backup.
    /// </summary>
    private static SqliteConnection OpenReadOnly(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        };
        var connection = new SqliteConnection(builder.ConnectionString);
        connection.Open();
        return connection;
    }

    private static string Clean(string reason)
    {
        // For example, " Antes de Restaurar! " becomes "antes-de-restaurar-", and the final trim
        // removes the trailing '-'. Symbols, including '_', become '-', so a reason can never add
        // another '_' to the file name.
        var clean = new string((reason ?? "manual").Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        // A null reason, or one made only of symbols or spaces, falls back to "manual".
        return string.IsNullOrEmpty(clean) ? "manual" : clean;
    }
}
