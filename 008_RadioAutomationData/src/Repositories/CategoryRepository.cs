/*
 * Reads the category list from SQLite with Dapper, aliasing each snake_case column onto a Category
 * property. Each call opens its own connection and disposes it before returning.
 */
using Dapper;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Data.Repositories;

public class CategoryRepository : ICategoryRepository
{
    private readonly ISqliteConnectionFactory _connectionFactory;

    public CategoryRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Rows are sorted by sort_order, and name breaks ties case-insensitively; NOCASE folds ASCII
    /// letters only. The list is built before the connection is disposed.
    /// </summary>
    public async Task<IReadOnlyList<Category>> GetAllAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // kind is stored as the enum name.
        var rows = await connection.QueryAsync<Category>(
            """
            SELECT id AS Id, name AS Name, kind AS Kind, color_hex AS ColorHex, icon AS Icon,
                   sort_order AS SortOrder, is_system AS IsSystem
            FROM categories ORDER BY sort_order, name COLLATE NOCASE;
            """);
        return rows.ToList();
    }
}
