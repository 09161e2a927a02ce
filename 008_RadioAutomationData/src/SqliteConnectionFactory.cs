/*
 * Hands out connections to one SQLite file that are already open and configured, creating the
 * file's folder up front; each caller disposes its own connection.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace RadioAutomation.Data;

public class SqliteConnectionFactory : ISqliteConnectionFactory
{
    public string DatabasePath { get; }

    public SqliteConnectionFactory(string databasePath)
    {
        DatabasePath = databasePath;
        var directory = Path.GetDirectoryName(databasePath);
        // A bare file name such as "radio.db" has an empty directory, so nothing is created.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public SqliteConnection CreateOpenConnection()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            ForeignKeys = true,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Default,
        };

        var connection = new SqliteConnection(builder.ConnectionString);
        connection.Open();

        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL;";
            command.ExecuteNonQuery();
        }

        return connection;
    }
}
