/*
 * Brings one SQLite database's schema up to date from .sql scripts embedded in this assembly under
 * a chosen folder prefix. ApplyPendingMigrations first creates the schema_migrations control table
 * if it is missing and reads the versions already recorded. It then walks the embedded scripts in
 * name order and runs each unrecorded one together with its version insert in a single
 * transaction. The two folder constants select separate script sets for two separate databases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace RadioAutomation.Data;

/// <summary>
/// Aplica migrações de esquema versionadas ao abrir o banco.
///
/// Cada arquivo <c>NNN_descricao.sql</c> dentro da pasta <c>Migrations</c> vira um recurso
/// embutido no assembly (ver csproj). O runner compara com a tabela <c>schema_migrations</c>
/// e executa apenas os pendentes, em ordem numérica.
///
/// IMPORTANTE: arquivos já aplicados NUNCA são reeditados — toda mudança é nova migração.
/// </summary>
public class MigrationRunner
{
    public const string StudioMigrations = "Migrations";
    /// <summary>
    /// These values become part of the resource prefix; with the trailing dot, "MsMigrations"
    /// resources never match the "Migrations" prefix and the reverse.
    /// </summary>
    public const string MidiaSchedulerMigrations = "MsMigrations";

    /// <summary>
    /// The pattern is not anchored at the start, so it takes the first digits followed by an
    /// underscore: for the resource "&lt;Assembly&gt;.Migrations.001_init.sql" it gives version 1
    /// and name "init".
    /// </summary>
    private static readonly Regex FileNamePattern = new(@"(?<version>\d+)_(?<name>.+)\.sql$",
        RegexOptions.Compiled);

    private readonly ISqliteConnectionFactory _connectionFactory;
    private readonly string _resourcePrefix;

    public MigrationRunner(ISqliteConnectionFactory connectionFactory, string migrationsFolder = StudioMigrations)
    {
        _connectionFactory = connectionFactory;
        // Embedded resource names take the form AssemblyName.Folder.FileName, so this prefix
        // limits the scan to the chosen folder.
        _resourcePrefix = typeof(MigrationRunner).Assembly.GetName().Name + "." + migrationsFolder + ".";
    }

    public void ApplyPendingMigrations()
    {
        using var connection = _connectionFactory.CreateOpenConnection();

        EnsureMigrationsTable(connection);

        // The applied set is read once. Two scripts that parse to the same version both look
        // pending; the second one's record insert breaks the primary key, so that script is rolled
        // back and the run stops.
        var applied = GetAppliedVersions(connection);
        foreach (var (version, name, sql) in LoadEmbeddedMigrations())
        {
            if (applied.Contains(version)) continue;

            // There is one transaction per script. Scripts committed earlier stay applied when a
            // later one fails, and the next run resumes at the failed script.
            using var transaction = connection.BeginTransaction();
            try
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = sql;
                // The whole script text goes into one command, so a file can hold several
                // statements.
                command.ExecuteNonQuery();

                using var record = connection.CreateCommand();
                record.Transaction = transaction;
                record.CommandText = "INSERT INTO schema_migrations (version, name) VALUES ($version, $name);";
                record.Parameters.AddWithValue("$version", version);
                record.Parameters.AddWithValue("$name", name);
                record.ExecuteNonQuery();

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                // The error is rethrown after the rollback, so the caller sees the failure and
                // later scripts are not attempted.
                throw;
            }
        }
    }

    private static void EnsureMigrationsTable(SqliteConnection connection)
    {
        // Tabela de controle propositalmente fora de qualquer migração: o runner precisa dela
        // mesmo antes da migração 001 ter rodado, e ela nunca muda de forma.
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS schema_migrations (
                version     INTEGER PRIMARY KEY,
                name        TEXT NOT NULL,
                applied_at  TEXT NOT NULL DEFAULT (datetime('now'))
            );
            """;
        command.ExecuteNonQuery();
    }

    private static HashSet<int> GetAppliedVersions(SqliteConnection connection)
    {
        var applied = new HashSet<int>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT version FROM schema_migrations;";
        using var reader = command.ExecuteReader();
        while (reader.Read()) applied.Add(reader.GetInt32(0));
        return applied;
    }

    private IEnumerable<(int version, string name, string sql)> LoadEmbeddedMigrations()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The sort is ordinal on the full names, so it matches numeric order only when versions
        // have the same number of digits: "010_x" sorts after "009_x", but "10_x" sorts before
        // "9_x".
        var resources = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(_resourcePrefix, StringComparison.Ordinal) &&
                        n.EndsWith(".sql", StringComparison.Ordinal))
            .OrderBy(n => n, StringComparer.Ordinal);

        foreach (var resource in resources)
        {
            var match = FileNamePattern.Match(resource);
            // A .sql resource without a numeric prefix and underscore is skipped without notice.
            if (!match.Success) continue;

            // int.Parse throws if the version digits exceed the int range.
            var version = int.Parse(match.Groups["version"].Value);
            var name = match.Groups["name"].Value;

            using var stream = assembly.GetManifestResourceStream(resource)
                ?? throw new InvalidOperationException($"Recurso de migração '{resource}' não encontrado.");
            using var reader = new StreamReader(stream);
            // Results are yielded lazily, so each script is read only when the loop reaches it,
            // and its stream is disposed before the next one opens.
            yield return (version, name, reader.ReadToEnd());
        }
    }
}
