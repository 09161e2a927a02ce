/*
 * Gives repositories the database path and opened SQLite connections.
 */
using Microsoft.Data.Sqlite;

namespace RadioAutomation.Data;

public interface ISqliteConnectionFactory
{
    string DatabasePath { get; }

    SqliteConnection CreateOpenConnection();
}
