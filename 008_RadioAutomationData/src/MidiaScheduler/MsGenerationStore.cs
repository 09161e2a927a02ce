using System.Globalization;
using System.Text.Json;
using RadioAutomation.Core.Models.MidiaScheduler;
using RadioAutomation.Data.Repositories;
using Dapper;
using Microsoft.Data.Sqlite;

namespace RadioAutomation.Data.MidiaScheduler;

/// <summary>
/// Persistência da automação no SQLite do programa: inventário de arquivos
/// escaneados, ciclos das playlists (não repetir antes de todo mundo tocar)
/// e grades já geradas.
/// </summary>
public class MsGenerationStore
{
    private const string DateFormat = "yyyy-MM-dd";
    private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
    private readonly ISqliteConnectionFactory _connectionFactory;

    public MsGenerationStore(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<List<MsInventoryItem>> GetInventoryAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<InventoryRow>(
            """
            SELECT id AS Id, file_path AS FilePath, source_kind AS SourceKind, title AS Title, artist AS Artist,
                   size_bytes AS SizeBytes, modified_at AS ModifiedAt, duration_ms AS DurationMs, is_valid AS IsValid, warning AS Warning
            FROM ms_inventory ORDER BY id;
            """);
        return rows.Select(r => new MsInventoryItem
        {
            Id = (int)r.Id,
            FilePath = r.FilePath,
            Kind = MidiaSchedulerRepository.KindFromDb(r.SourceKind),
            Title = r.Title,
            Artist = r.Artist,
            SizeBytes = r.SizeBytes,
            ModifiedAt = DateTime.TryParseExact(r.ModifiedAt, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var m) ? m : null,
            DurationMs = (int)r.DurationMs,
            IsValid = r.IsValid != 0,
            Warning = r.Warning,
        }).ToList();
    }

    public async Task SaveInventoryAsync(IEnumerable<MsInventoryItem> upserts, IEnumerable<string> missing)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        using var transaction = connection.BeginTransaction();
        foreach (var item in upserts)
        {
            await connection.ExecuteAsync(
                """
                INSERT INTO ms_inventory (file_path, source_kind, title, artist, size_bytes, modified_at, duration_ms, is_valid, warning, scanned_at)
                VALUES (@FilePath, @Kind, @Title, @Artist, @SizeBytes, @ModifiedAt, @DurationMs, @IsValid, @Warning, datetime('now'))
                ON CONFLICT(file_path) DO UPDATE SET
                    source_kind = excluded.source_kind, title = excluded.title, artist = excluded.artist,
                    size_bytes = excluded.size_bytes, modified_at = excluded.modified_at, duration_ms = excluded.duration_ms,
                    is_valid = excluded.is_valid, warning = excluded.warning, scanned_at = excluded.scanned_at;
                """,
                new
                {
                    item.FilePath,
                    Kind = MidiaSchedulerRepository.KindToDb(item.Kind),
                    item.Title,
                    item.Artist,
                    item.SizeBytes,
                    ModifiedAt = item.ModifiedAt?.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
                    item.DurationMs,
                    IsValid = item.IsValid ? 1 : 0,
                    item.Warning,
                },
                transaction);
        }

        foreach (var path in missing)
        {
            await connection.ExecuteAsync(
                "UPDATE ms_inventory SET is_valid = 0, warning = 'Arquivo não encontrado na pasta', scanned_at = datetime('now') WHERE file_path = @path;",
                new { path },
                transaction);
        }

        transaction.Commit();
    }

    /// <summary>Ciclos salvos por pool — restaurá-los NÃO reinicia o ciclo em andamento.</summary>
    public async Task<List<MsCycleState>> GetCyclesAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<(string PoolKey, string RemainingJson, string RecentJson, long CycleNumber)>(
            "SELECT pool_key, remaining_json, recent_json, cycle_number FROM ms_cycles;");
        return rows.Select(r => new MsCycleState
        {
            PoolKey = r.PoolKey,
            Remaining = ParseList(r.RemainingJson),
            Recent = ParseList(r.RecentJson),
            CycleNumber = (int)r.CycleNumber,
        }).ToList();
    }

    public async Task SaveCyclesAsync(IEnumerable<MsCycleState> cycles)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        using var transaction = connection.BeginTransaction();
        foreach (var c in cycles)
        {
            await connection.ExecuteAsync(
                """
                INSERT INTO ms_cycles (pool_key, remaining_json, recent_json, cycle_number, updated_at)
                VALUES (@PoolKey, @Remaining, @Recent, @CycleNumber, datetime('now'))
                ON CONFLICT(pool_key) DO UPDATE SET remaining_json = excluded.remaining_json, recent_json = excluded.recent_json,
                    cycle_number = excluded.cycle_number, updated_at = excluded.updated_at;
                """,
                new
                {
                    c.PoolKey,
                    Remaining = JsonSerializer.Serialize(c.Remaining),
                    Recent = JsonSerializer.Serialize(c.Recent),
                    c.CycleNumber,
                },
                transaction);
        }

        transaction.Commit();
    }

    private static List<string> ParseList(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    // --- Grades ---

    public async Task<int> SaveGridAsync(MsGradeFile grade, string status = "aprovada")
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        using var transaction = connection.BeginTransaction();
        var date = grade.Date.ToString(DateFormat, CultureInfo.InvariantCulture);
        await connection.ExecuteAsync("DELETE FROM ms_grids WHERE grid_date = @date;", new { date }, transaction);
        var id = await connection.ExecuteScalarAsync<long>(
            """
            INSERT INTO ms_grids (grid_date, status, warnings_json, generated_at, approved_at)
            VALUES (@date, @status, @warnings, @generated, CASE WHEN @status = 'aprovada' THEN datetime('now') END);
            SELECT last_insert_rowid();
            """,
            new
            {
                date,
                status,
                warnings = JsonSerializer.Serialize(new GridMeta(grade.Warnings, grade.TemplateName, grade.Revision)),
                generated = grade.GeneratedAt.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
            },
            transaction);
        foreach (var item in grade.Items)
        {
            await connection.ExecuteAsync(
                """
                INSERT INTO ms_grid_items (grid_id, seq, planned_start, kind, file_path, title, artist, duration_ms, block_no, is_fixed, source_ref)
                VALUES (@id, @Seq, @Start, @Kind, @FilePath, @Title, @Artist, @DurationMs, @Block, @Timing, @Reference);
                """,
                new
                {
                    id,
                    item.Seq,
                    Start = item.Start.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
                    Kind = item.Kind.ToString(),
                    item.FilePath,
                    item.Title,
                    item.Artist,
                    item.DurationMs,
                    Block = item.Block,
                    Timing = (int)item.Timing,
                    Reference = item.Reference,
                },
                transaction);
        }

        transaction.Commit();
        return (int)id;
    }

    public async Task<List<MsGridSummary>> ListGridsAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<GridRow>(
            """
            SELECT g.id AS Id, g.grid_date AS GridDate, g.status AS Status, g.warnings_json AS WarningsJson, g.generated_at AS GeneratedAt,
                   COUNT(i.id) AS Items, SUM(CASE WHEN i.kind = 'Musica' THEN 1 ELSE 0 END) AS Musicas, COALESCE(SUM(i.duration_ms), 0) AS TotalMs
            FROM ms_grids g LEFT JOIN ms_grid_items i ON i.grid_id = g.id
            GROUP BY g.id ORDER BY g.grid_date;
            """);
        return rows.Select(r =>
        {
            var meta = ParseMeta(r.WarningsJson);
            return new MsGridSummary(
                (int)r.Id,
                DateOnly.ParseExact(r.GridDate, DateFormat, CultureInfo.InvariantCulture),
                r.Status,
                meta.TemplateName,
                (int)r.Items,
                (int)r.Musicas,
                r.TotalMs,
                ParseDateTime(r.GeneratedAt),
                meta.Warnings.Count);
        }).ToList();
    }

    public async Task<MsGradeFile?> GetGridAsync(DateOnly day)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var date = day.ToString(DateFormat, CultureInfo.InvariantCulture);
        var grid = await connection.QuerySingleOrDefaultAsync<GridRow>(
            "SELECT id AS Id, grid_date AS GridDate, status AS Status, warnings_json AS WarningsJson, generated_at AS GeneratedAt FROM ms_grids WHERE grid_date = @date;",
            new { date });
        if (grid is null)
        {
            return null;
        }

        var meta = ParseMeta(grid.WarningsJson);
        var items = await connection.QueryAsync<ItemRow>(
            """
            SELECT seq AS Seq, planned_start AS PlannedStart, kind AS Kind, file_path AS FilePath, title AS Title, artist AS Artist,
                   duration_ms AS DurationMs, block_no AS BlockNo, is_fixed AS IsFixed, source_ref AS SourceRef
            FROM ms_grid_items WHERE grid_id = @Id ORDER BY seq;
            """,
            new { grid.Id });

        var file = new MsGradeFile
        {
            Date = day,
            GeneratedAt = ParseDateTime(grid.GeneratedAt),
            TemplateName = meta.TemplateName,
            Revision = meta.Revision ?? Guid.NewGuid().ToString("N"),
        };
        file.Warnings.AddRange(meta.Warnings);
        file.Items.AddRange(items.Select(i => new MsGradeEntry
        {
            Seq = (int)i.Seq,
            Start = ParseDateTime(i.PlannedStart),
            Kind = Enum.TryParse<MsGradeEntryKind>(i.Kind, out var k) ? k : MsGradeEntryKind.Musica,
            Timing = Enum.IsDefined(typeof(MsEntryTiming), (int)i.IsFixed) ? (MsEntryTiming)i.IsFixed : MsEntryTiming.Soft,
            FilePath = i.FilePath,
            Title = i.Title,
            Artist = i.Artist,
            DurationMs = (int)i.DurationMs,
            Block = (int)i.BlockNo,
            Reference = i.SourceRef,
        }));
        return file;
    }

    /// <summary>Músicas (com artista) planejadas nos últimos dias ANTES da grade — base da "memória ampla"
    /// (artista + faixa não repetem fora da janela), alimentada por qualquer playlist.</summary>
    public async Task<List<MsMusicHistoryEntry>> GetMusicHistoryAsync(DateOnly before, int lookbackDays = 2)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<(string FilePath, string? Artist, string PlannedStart)>(
            """
            SELECT i.file_path, i.artist, i.planned_start
            FROM ms_grid_items i JOIN ms_grids g ON g.id = i.grid_id
            WHERE i.kind = 'Musica' AND i.file_path IS NOT NULL AND g.grid_date >= @from AND g.grid_date < @to
            ORDER BY i.planned_start;
            """,
            new
            {
                from = before.AddDays(-lookbackDays).ToString(DateFormat, CultureInfo.InvariantCulture),
                to = before.ToString(DateFormat, CultureInfo.InvariantCulture)
            });
        return rows.Select(r => new MsMusicHistoryEntry(r.FilePath, string.IsNullOrWhiteSpace(r.Artist) ? null : r.Artist.Trim().ToLowerInvariant(), ParseDateTime(r.PlannedStart))).ToList();
    }
    private static GridMeta ParseMeta(string json)
    {
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                var meta = JsonSerializer.Deserialize<GridMeta>(json);
                if (meta is not null)
                {
                    return meta with { Warnings = meta.Warnings ?? [] };
                }
            }
            catch (JsonException)
            {
            }
        }

        return new GridMeta([], null, null);
    }

    private static DateTime ParseDateTime(string value)
        => DateTime.TryParseExact(value, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : DateTime.MinValue;

    // Tipos privados pro Dapper mapear snake_case → PascalCase (os públicos são records, não funcionam bem aqui).
    private sealed class InventoryRow
    {
        public long Id { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public string SourceKind { get; set; } = string.Empty;
        public string Title { get; set; }
        public string Artist { get; set; }
        public long SizeBytes { get; set; }
        public string ModifiedAt { get; set; }
        public long DurationMs { get; set; }
        public long IsValid { get; set; }
        public string Warning { get; set; }
    }

    private sealed record GridMeta(List<string> Warnings, string TemplateName, string Revision);

    private sealed class GridRow
    {
        public long Id { get; set; }
        public string GridDate { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string WarningsJson { get; set; }
        public string GeneratedAt { get; set; } = string.Empty;
        public long Items { get; set; }
        public long Musicas { get; set; }
        public long TotalMs { get; set; }
    }

    private sealed class ItemRow
    {
        public long Seq { get; set; }
        public string PlannedStart { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string FilePath { get; set; }
        public string Title { get; set; }
        public string Artist { get; set; }
        public long DurationMs { get; set; }
        public long BlockNo { get; set; }
        public long IsFixed { get; set; }
        public string SourceRef { get; set; }
    }
}
