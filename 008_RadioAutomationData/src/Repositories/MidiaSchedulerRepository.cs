/*
 * Stores the media scheduler's data in SQLite through Dapper. Global settings, each operator's UI
 * mode and each context's last folder go in a shared key/value settings table. Source folders,
 * block templates, program models with their slots, and events with skip dates each have their own
 * tables. Every public method opens its own connection from the injected factory and disposes it
 * before returning. Enums are saved as Portuguese text codes and mapped back by helpers that fall
 * back to a default on unknown text. Save methods validate, clamp or trim input first, and write
 * generated ids back onto the object passed in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models.MidiaScheduler;

namespace RadioAutomation.Data.Repositories;

/// <summary>
/// Holds no state beyond the connection factory, so nothing is cached and every read reflects the
/// database at call time.
/// </summary>
public class MidiaSchedulerRepository : IMidiaSchedulerRepository
{
    /// <summary>Chave da tabela <c>settings</c> onde guardamos as configurações como JSON.</summary>
    private const string SettingsKey = "ms.settings";
    /// <summary>
    /// The normalised operator key is appended to this prefix, so " Studio1 " is read and written
    /// under "ms.ui_mode.studio1".
    /// </summary>
    private const string UiModePrefix = "ms.ui_mode.";
    /// <summary>
    /// Built the same way as the UI mode keys, with the context name normalised and appended.
    /// </summary>
    private const string LastFolderPrefix = "ms.last_folder.";

    /// <summary>
    /// The string enum converter writes enum members by name, so stored JSON is not tied to numeric
    /// enum values. Settings and template steps are both read and written with these options.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Each call to the factory yields a new open connection, which the caller owns and disposes
    /// with using.
    /// </summary>
    private readonly ISqliteConnectionFactory _connectionFactory;

    public MidiaSchedulerRepository(ISqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    // ---------------------------------------------------------- Configurações

    public async Task<MsSettings> GetSettingsAsync()
    {
        // ExecuteScalar gives null when the key has no row, so a first run returns a default
        // MsSettings.
        var json = await GetSettingAsync(SettingsKey);
        if (string.IsNullOrWhiteSpace(json))
            return new MsSettings();

        try
        {
            // Deserialize returns null for the JSON literal null; the ?? keeps callers from ever
            // receiving null.
            return JsonSerializer.Deserialize<MsSettings>(json, Json) ?? new MsSettings();
        }
        catch (JsonException)
        {
            // Configuração gravada por versão anterior/corrompida: volta ao padrão.
            return new MsSettings();
        }
    }

    /// <summary>
    /// Mutates the passed object in place before serializing, so the caller sees the clamped values
    /// afterwards.
    /// </summary>
    public Task SaveSettingsAsync(MsSettings settings)
    {
        // Normaliza o que entra: valores fora da faixa são limitados à faixa válida.
        settings.HoraCertaHours.RemoveWhere(h => h < 0 || h > 23);
        // Separation limits are capped at 0 to 50 songs and 0 to 600 minutes.
        settings.ArtistSeparationSongs = Math.Clamp(settings.ArtistSeparationSongs, 0, 50);
        settings.ArtistSeparationMinutes = Math.Clamp(settings.ArtistSeparationMinutes, 0, 600);
        // Start must be clamped first because the end's lower bound depends on it. For example,
        // start 1439 and end 100 give end 1440, and start 600 and end 600 give end 601. Start
        // never exceeds 1439, so the end's lower bound never exceeds its upper bound of 1440.
        settings.DailyStartMinute = Math.Clamp(settings.DailyStartMinute, 0, 24 * 60 - 1);
        settings.DailyEndMinute = Math.Clamp(settings.DailyEndMinute, settings.DailyStartMinute + 1, 24 * 60);
        // Event tolerance is kept between 0 and 240 minutes.
        settings.EventToleranceMinutes = Math.Clamp(settings.EventToleranceMinutes, 0, 240);
        // A blank exchange folder is saved as null, not as an empty string.
        settings.ExchangeFolder = string.IsNullOrWhiteSpace(settings.ExchangeFolder)
            ? null
            : settings.ExchangeFolder.Trim();
        return SetSettingAsync(SettingsKey, JsonSerializer.Serialize(settings, Json));
    }

    public async Task<MsUiMode> GetUiModeAsync(string operatorKey)
    {
        // Missing or unparsable values, including a key never saved, fall back to
        // MsUiMode.Simples.
        var value = await GetSettingAsync(UiModePrefix + Normalize(operatorKey));
        return Enum.TryParse<MsUiMode>(value, out var mode) ? mode : MsUiMode.Simples;
    }

    public Task SetUiModeAsync(string operatorKey, MsUiMode mode)
    {
        // Saved as the enum member name, which is the form Enum.TryParse reads back above.
        return SetSettingAsync(UiModePrefix + Normalize(operatorKey), mode.ToString());
    }

    // -------------------------------------------------- Última pasta escolhida

    // Cada contexto guarda a pasta em que o operador parou.

    public Task<string?> GetLastFolderAsync(string context)
    {
        // Returns null when nothing has been saved for the normalised context.
        return GetSettingAsync(LastFolderPrefix + Normalize(context));
    }

    public Task SetLastFolderAsync(string context, string? folder)
    {
        // A blank folder is ignored, so this method can never clear a previously saved folder.
        if (string.IsNullOrWhiteSpace(folder))
            return Task.CompletedTask;
        return SetSettingAsync(LastFolderPrefix + Normalize(context), folder);
    }

    /// <summary>
    /// Makes keys case-insensitive and trims them; a null or blank key becomes "padrao", so all
    /// unnamed callers share one entry.
    /// </summary>
    private static string Normalize(string? key) => string.IsNullOrWhiteSpace(key)
        ? "padrao"
        : key.Trim().ToLowerInvariant();

    private async Task<string?> GetSettingAsync(string key)
    {
        // The key/value read shared by the settings, UI mode and last folder getters.
        using var connection = _connectionFactory.CreateOpenConnection();
        return await connection.ExecuteScalarAsync<string?>(
            "SELECT value FROM settings WHERE key = @Key;", new { Key = key });
    }

    private async Task SetSettingAsync(string key, string value)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // An upsert: it inserts new keys and overwrites existing ones, refreshing updated_at in
        // both cases. ON CONFLICT(key) needs a unique or primary key constraint on settings.key.
        await connection.ExecuteAsync(
            """
            INSERT INTO settings (key, value, updated_at) VALUES (@Key, @Value, datetime('now'))
            ON CONFLICT(key) DO UPDATE SET value = @Value, updated_at = datetime('now');
            """,
            new { Key = key, Value = value });
    }

    // ------------------------------------------------------ Pastas de origem

    private const string SourceColumns =
        "id AS Id, kind AS Kind, folder_path AS FolderPath, include_subfolders AS IncludeSubfolders,\n" +
        "       template_id AS TemplateId, position AS Position";

    /// <summary>
    /// A null templateId selects only the global sources, whose template_id is NULL. A value
    /// selects only that template's sources. The explicit IS NULL branch is needed because
    /// template_id = NULL is never true in SQL.
    /// </summary>
    public async Task<IReadOnlyList<MsSource>> GetSourcesAsync(int? templateId = null)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<SourceRow>(
            $"SELECT {SourceColumns}\nFROM ms_sources\n" +
            "WHERE (@TemplateId IS NULL AND template_id IS NULL) OR template_id = @TemplateId\n" +
            "ORDER BY kind, position, id;",
            new { TemplateId = templateId });
        // Kind text is mapped through KindFromDb, so unrecognised values come back as Music.
        return rows.Select(r => new MsSource
        {
            Id = r.Id,
            Kind = KindFromDb(r.Kind),
            FolderPath = r.FolderPath,
            IncludeSubfolders = r.IncludeSubfolders,
            TemplateId = r.TemplateId,
            Position = r.Position
        }).ToList();
    }

    /// <summary>
    /// Replaces the whole list for one kind within one scope, global or a single template. Other
    /// kinds and other templates are left untouched.
    /// </summary>
    public async Task ReplaceSourcesAsync(
        MsSourceKind kind, IReadOnlyList<MsSource> sources, int? templateId = null)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // The delete and every insert share one transaction, so a failed insert leaves the
        // previous list in place. Disposing an uncommitted transaction rolls it back.
        using var transaction = connection.BeginTransaction();

        await connection.ExecuteAsync(
            "DELETE FROM ms_sources WHERE kind = @Kind AND ((@TemplateId IS NULL AND template_id IS NULL) OR template_id = @TemplateId);",
            new { Kind = KindToDb(kind), TemplateId = templateId }, transaction);

        // Positions are renumbered 0, 1, 2… in input order, and any incoming Position is ignored.
        var position = 0;
        // Blank paths are dropped, and duplicates are found case-insensitively after trimming and
        // removing trailing slashes, keeping the first. For example, "C:\Music\" and "c:\music"
        // count as one. The stored path is only trimmed, so the kept entry keeps its trailing
        // separator.
        foreach (var source in sources.Where(s => !string.IsNullOrWhiteSpace(s.FolderPath))
                                      .DistinctBy(s => s.FolderPath.Trim().TrimEnd('\\', '/'),
                                                  StringComparer.OrdinalIgnoreCase))
        {
            await connection.ExecuteAsync(
                """
                INSERT INTO ms_sources (kind, folder_path, include_subfolders, template_id, position)
                VALUES (@Kind, @FolderPath, @IncludeSubfolders, @TemplateId, @Position);
                """,
                new
                {
                    Kind = KindToDb(kind),
                    FolderPath = source.FolderPath.Trim(),
                    source.IncludeSubfolders,
                    TemplateId = templateId,
                    Position = position++
                }, transaction);
        }

        transaction.Commit();
    }

    /// <summary>
    /// Saves the lowercase member name, for example Music as "music"; KindFromDb parses it back
    /// ignoring case.
    /// </summary>
    internal static string KindToDb(MsSourceKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Text that does not parse, such as an unknown kind, maps to Music.
    /// </summary>
    internal static MsSourceKind KindFromDb(string value) =>
        Enum.TryParse<MsSourceKind>(value, ignoreCase: true, out var kind) ? kind : MsSourceKind.Music;

    /// <summary>
    /// Dapper fills this row from the aliases in SourceColumns before it is converted to MsSource.
    /// </summary>
    private sealed class SourceRow
    {
        public int Id { get; set; }
        public string Kind { get; set; } = string.Empty;
        public string FolderPath { get; set; } = string.Empty;
        public bool IncludeSubfolders { get; set; }
        public int? TemplateId { get; set; }
        public int Position { get; set; }
    }

    // ----------------------------------------------------------- Blocos (modelos)

    private const string TemplateColumns =
        "id AS Id, name AS Name, steps_json AS StepsJson, weekdays AS Weekdays, start_minute AS StartMinute,\n" +
        "end_minute AS EndMinute, is_builtin AS IsBuiltIn, is_default AS IsDefault";

    /// <summary>
    /// StepsJson defaults to an empty JSON array, and Weekdays holds comma-separated day numbers as
    /// written by SaveTemplateAsync.
    /// </summary>
    private sealed class TemplateRow
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string StepsJson { get; set; } = "[]";
        public string? Weekdays { get; set; }
        public int StartMinute { get; set; }
        public int EndMinute { get; set; }
        public bool IsBuiltIn { get; set; }
        public bool IsDefault { get; set; }
    }

    public async Task<IReadOnlyList<MsBlockTemplate>> GetTemplatesAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Sorts the default template first, then built-in ones, then by name.
        var rows = await connection.QueryAsync<TemplateRow>(
            $"SELECT {TemplateColumns} FROM ms_block_templates ORDER BY is_default DESC, is_builtin DESC, name;");
        return rows.Select(MapTemplate).ToList();
    }

    public async Task<MsBlockTemplate?> GetTemplateAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var row = await connection.QuerySingleOrDefaultAsync<TemplateRow>(
            $"SELECT {TemplateColumns} FROM ms_block_templates WHERE id = @Id;", new { Id = id });
        // Returns null when no template has this id.
        return row is null ? null : MapTemplate(row);
    }

    /// <summary>
    /// Validation runs on the raw values before clamping. Start -30 and end 10 pass and are saved
    /// as 0 and 10; start 1500 and end 1600 pass and are saved as 1439 and 1440.
    /// </summary>
    public async Task<int> SaveTemplateAsync(MsBlockTemplate template)
    {
        if (string.IsNullOrWhiteSpace(template.Name))
            throw new ArgumentException("O modelo precisa de um nome.", nameof(template));
        if (template.EndMinute <= template.StartMinute)
            throw new ArgumentException("O horário final do modelo precisa ser depois do inicial.", nameof(template));

        // Weekdays are saved as sorted day numbers, so {Friday, Monday} becomes "1,5" and an empty
        // set becomes "". IsBuiltIn is written only on insert, and is_default is never written
        // here; SetDefaultTemplateAsync and DeleteTemplateAsync manage it.
        var parameters = new
        {
            template.Id,
            Name = template.Name.Trim(),
            StepsJson = JsonSerializer.Serialize(template.Steps, Json),
            Weekdays = string.Join(',', template.Weekdays.Select(d => (int)d).OrderBy(d => d)),
            StartMinute = Math.Clamp(template.StartMinute, 0, 24 * 60 - 1),
            EndMinute = Math.Clamp(template.EndMinute, 1, 24 * 60),
            template.IsBuiltIn
        };

        using var connection = _connectionFactory.CreateOpenConnection();
        // An Id of 0 marks a template that has not been saved yet.
        if (template.Id == 0)
        {
            // The insert and last_insert_rowid run in one command on the same connection, so the
            // rowid returned belongs to this insert.
            var newId = await connection.ExecuteScalarAsync<long>(
                """
                INSERT INTO ms_block_templates (name, steps_json, weekdays, start_minute, end_minute, is_builtin)
                VALUES (@Name, @StepsJson, @Weekdays, @StartMinute, @EndMinute, @IsBuiltIn);
                SELECT last_insert_rowid();
                """,
                parameters);
            // The generated id is written back onto the caller's object, so saving it again
            // updates instead of inserting.
            template.Id = (int)newId;
        }
        else
        {
            // If no row has this id, the update changes nothing and the method still returns the
            // id.
            await connection.ExecuteAsync(
                """
                UPDATE ms_block_templates SET name = @Name, steps_json = @StepsJson, weekdays = @Weekdays,
                    start_minute = @StartMinute, end_minute = @EndMinute, updated_at = datetime('now')
                WHERE id = @Id;
                """,
                parameters);
        }
        return template.Id;
    }

    public async Task DeleteTemplateAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        using var transaction = connection.BeginTransaction();

        // Read before the delete, since the row is gone afterwards.
        var wasDefault = await connection.ExecuteScalarAsync<long>(
            "SELECT is_default FROM ms_block_templates WHERE id = @Id;",
            new { Id = id }, transaction) == 1;

        await connection.ExecuteAsync(
            "DELETE FROM ms_block_templates WHERE id = @Id;", new { Id = id }, transaction);

        // Nunca fica sem um modelo padrão: se removeu o padrão, promove o primeiro.
        if (wasDefault)
        {
            // Promotion prefers a built-in template, then the lowest id. If no templates remain,
            // the subquery yields NULL and no row is updated.
            await connection.ExecuteAsync(
                "UPDATE ms_block_templates SET is_default = 1 WHERE id = (SELECT id FROM ms_block_templates ORDER BY is_builtin DESC, id LIMIT 1);",
                null, transaction);
        }

        transaction.Commit();
    }

    public async Task SetDefaultTemplateAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        using var transaction = connection.BeginTransaction();

        // Checking that the id exists keeps an unknown id from clearing the default flag on every
        // template.
        var exists = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM ms_block_templates WHERE id = @Id;", new { Id = id }, transaction) > 0;
        if (exists)
        {
            // A single statement sets the flag on exactly this template and clears it on all
            // others.
            await connection.ExecuteAsync(
                "UPDATE ms_block_templates SET is_default = CASE WHEN id = @Id THEN 1 ELSE 0 END;",
                new { Id = id }, transaction);
        }

        transaction.Commit();
    }

    /// <summary>
    /// Null or unparsable steps JSON falls back to the steps built by
    /// MsBlockTemplate.DefaultSteps(5, 4, 1) instead of failing the whole read.
    /// </summary>
    private static MsBlockTemplate MapTemplate(TemplateRow row)
    {
        List<MsBlockStep> steps;
        try
        {
            steps = JsonSerializer.Deserialize<List<MsBlockStep>>(row.StepsJson, Json)
                    ?? MsBlockTemplate.DefaultSteps(5, 4, 1);
        }
        catch (JsonException)
        {
            steps = MsBlockTemplate.DefaultSteps(5, 4, 1);
        }

        return new MsBlockTemplate
        {
            Id = row.Id,
            Name = row.Name,
            Steps = steps,
            Weekdays = ParseWeekdays(row.Weekdays),
            StartMinute = row.StartMinute,
            EndMinute = row.EndMinute,
            IsBuiltIn = row.IsBuiltIn,
            IsDefault = row.IsDefault
        };
    }

    /// <summary>
    /// Null or empty text gives an empty set, and non-numeric tokens or numbers outside 0 to 6 are
    /// dropped. For example, "1, 5,x,9" gives {Monday, Friday}. Both templates and events use this
    /// parser.
    /// </summary>
    private static HashSet<DayOfWeek> ParseWeekdays(string? value)
    {
        return (value ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(v => int.TryParse(v, out var d) ? d : -1)
            .Where(d => d is >= 0 and <= 6)
            .Select(d => (DayOfWeek)d)
            .ToHashSet();
    }

    // ----------------------------------------------------- Programações e programetes

    private const string ModelColumns =
        "id AS Id, name AS Name, kind AS Kind, break_commercials AS BreakCommercials, break_chamadas AS BreakChamadas,\n" +
        "break_hora_certa AS BreakHoraCerta, break_after_last AS BreakAfterLastBlock, comerciais_folder AS ComerciaisFolder,\n" +
        "chamadas_folder AS ChamadasFolder, edition_folder AS EditionFolder, programete_source AS ProgrammeteSource,\n" +
        "programete_folder AS ProgrammeteFolder";

    /// <summary>
    /// Kind and ProgrammeteSource hold the text codes that MapModel converts back to enums.
    /// </summary>
    private sealed class ModelRow
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Kind { get; set; } = "programa";
        public int BreakCommercials { get; set; }
        public int BreakChamadas { get; set; }
        public bool BreakHoraCerta { get; set; }
        public bool BreakAfterLastBlock { get; set; }
        public string? ComerciaisFolder { get; set; }
        public string? ChamadasFolder { get; set; }
        public string? EditionFolder { get; set; }
        public string ProgrammeteSource { get; set; } = "arquivo_fixo";
        public string? ProgrammeteFolder { get; set; }
    }

    /// <summary>
    /// Runs two queries in total, one for the models and one for all slots, and groups the slots in
    /// memory rather than querying once per model.
    /// </summary>
    public async Task<IReadOnlyList<MsProgramModel>> GetProgramModelsAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var rows = await connection.QueryAsync<ModelRow>(
            $"SELECT {ModelColumns} FROM ms_program_models ORDER BY kind, name;");
        var models = rows.Select(MapModel).ToList();

        var slots = await QuerySlotsAsync(connection);
        // Each model gets its slots in query order, by position then id; a model with no slots
        // gets an empty list.
        foreach (var model in models)
            model.Slots = slots.Where(s => s.ModelId == model.Id).ToList();

        return models;
    }

    public async Task<MsProgramModel?> GetProgramModelAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        var row = await connection.QuerySingleOrDefaultAsync<ModelRow>(
            $"SELECT {ModelColumns} FROM ms_program_models WHERE id = @Id;", new { Id = id });
        if (row is null)
            return null;

        var model = MapModel(row);
        // Reuses the open connection to load only this model's slots.
        model.Slots = await QuerySlotsAsync(connection, id);
        return model;
    }

    public async Task<int> SaveProgramModelAsync(MsProgramModel model)
    {
        if (string.IsNullOrWhiteSpace(model.Name))
            throw new ArgumentException("O programa precisa de um nome.", nameof(model));

        // Commercials are capped at 0 to 20 and chamadas at 0 to 10. Any kind other than
        // Programete is saved as "programa", and blank folders are saved as null.
        var parameters = new
        {
            model.Id,
            Name = model.Name.Trim(),
            Kind = model.Kind == MsProgramKind.Programete ? "programete" : "programa",
            BreakCommercials = Math.Clamp(model.BreakCommercials, 0, 20),
            BreakChamadas = Math.Clamp(model.BreakChamadas, 0, 10),
            model.BreakHoraCerta,
            BreakAfterLast = model.BreakAfterLastBlock,
            ComerciaisFolder = NullIfBlank(model.ComerciaisFolder),
            ChamadasFolder = NullIfBlank(model.ChamadasFolder),
            EditionFolder = NullIfBlank(model.EditionFolder),
            ProgrammeteSource = SourceToDb(model.ProgrammeteSource),
            ProgrammeteFolder = NullIfBlank(model.ProgrammeteFolder)
        };

        using var connection = _connectionFactory.CreateOpenConnection();
        using var transaction = connection.BeginTransaction();

        // An Id of 0 inserts a new model; otherwise the existing row is updated and its slots are
        // rebuilt below.
        if (model.Id == 0)
        {
            var newId = await connection.ExecuteScalarAsync<long>(
                """
                INSERT INTO ms_program_models (name, kind, break_commercials, break_chamadas, break_hora_certa, break_after_last,
                    comerciais_folder, chamadas_folder, edition_folder, programete_source, programete_folder)
                VALUES (@Name, @Kind, @BreakCommercials, @BreakChamadas, @BreakHoraCerta, @BreakAfterLast,
                    @ComerciaisFolder, @ChamadasFolder, @EditionFolder, @ProgrammeteSource, @ProgrammeteFolder);
                SELECT last_insert_rowid();
                """,
                parameters, transaction);
            model.Id = (int)newId;
        }
        else
        {
            await connection.ExecuteAsync(
                """
                UPDATE ms_program_models SET name = @Name, kind = @Kind, break_commercials = @BreakCommercials,
                    break_chamadas = @BreakChamadas, break_hora_certa = @BreakHoraCerta, break_after_last = @BreakAfterLast,
                    comerciais_folder = @ComerciaisFolder, chamadas_folder = @ChamadasFolder, edition_folder = @EditionFolder,
                    programete_source = @ProgrammeteSource, programete_folder = @ProgrammeteFolder, updated_at = datetime('now')
                WHERE id = @Id;
                """,
                parameters, transaction);

            // Slots are deleted and reinserted in full, so slot ids change on every save of an
            // existing model.
            await connection.ExecuteAsync(
                "DELETE FROM ms_program_slots WHERE model_id = @Id;", new { Id = model.Id }, transaction);
        }

        var blockNumber = 0;
        // Non-block slots sort before blocks, each group by previous Position, and the stable sort
        // keeps their relative order. Blocks are renumbered 1, 2, 3… and every other slot gets 0.
        // For example, blocks at positions 4 and 9 become 1 and 2. On read, non-block slots all at
        // 0 are then ordered by their new ids.
        foreach (var slot in model.Slots.OrderBy(
                     s => s.Role == MsSlotRole.Block ? 1 : 0).ThenBy(s => s.Position))
        {
            // The caller's slot objects are updated in place with the model id, the new position
            // and, after the insert, the new id.
            slot.ModelId = model.Id;
            slot.Position = slot.Role == MsSlotRole.Block ? ++blockNumber : 0;
            var newSlotId = await connection.ExecuteScalarAsync<long>(
                """
                INSERT INTO ms_program_slots (model_id, role, position, file_path) VALUES (@ModelId, @Role, @Position, @FilePath);
                SELECT last_insert_rowid();
                """,
                new
                {
                    slot.ModelId,
                    Role = RoleToDb(slot.Role),
                    slot.Position,
                    FilePath = NullIfBlank(slot.FilePath)
                }, transaction);
            slot.Id = (int)newSlotId;
        }

        // The model row and all its slots are committed together; an exception before this point
        // leaves the model as it was.
        transaction.Commit();
        return model.Id;
    }

    public async Task DeleteProgramModelAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Only the model row is deleted by this statement; no slot or event rows are named in it.
        await connection.ExecuteAsync("DELETE FROM ms_program_models WHERE id = @Id;", new { Id = id });
    }

    /// <summary>
    /// A null modelId loads the slots of every model, ordered by model, position and id.
    /// </summary>
    private static async Task<List<MsProgramSlot>> QuerySlotsAsync(
        SqliteConnection connection, int? modelId = null)
    {
        var rows = await connection.QueryAsync<SlotRow>(
            """
            SELECT id AS Id, model_id AS ModelId, role AS Role, position AS Position, file_path AS FilePath
            FROM ms_program_slots
            WHERE @ModelId IS NULL OR model_id = @ModelId
            ORDER BY model_id, position, id;
            """,
            new { ModelId = modelId });
        return rows.Select(r => new MsProgramSlot
        {
            Id = r.Id,
            ModelId = r.ModelId,
            Role = RoleFromDb(r.Role),
            Position = r.Position,
            FilePath = r.FilePath
        }).ToList();
    }

    /// <summary>
    /// Role holds the Portuguese text code that RoleFromDb maps back to MsSlotRole.
    /// </summary>
    private sealed class SlotRow
    {
        public int Id { get; set; }
        public int ModelId { get; set; }
        public string Role { get; set; } = "bloco";
        public int Position { get; set; }
        public string? FilePath { get; set; }
    }

    /// <summary>
    /// Any kind text other than "programete" maps to Program, and the programete source is decoded
    /// through SourceFromDb.
    /// </summary>
    private static MsProgramModel MapModel(ModelRow r) => new()
    {
        Id = r.Id,
        Name = r.Name,
        Kind = r.Kind == "programete" ? MsProgramKind.Programete : MsProgramKind.Program,
        BreakCommercials = r.BreakCommercials,
        BreakChamadas = r.BreakChamadas,
        BreakHoraCerta = r.BreakHoraCerta,
        BreakAfterLastBlock = r.BreakAfterLastBlock,
        ComerciaisFolder = r.ComerciaisFolder,
        ChamadasFolder = r.ChamadasFolder,
        EditionFolder = r.EditionFolder,
        ProgrammeteSource = SourceFromDb(r.ProgrammeteSource),
        ProgrammeteFolder = r.ProgrammeteFolder
    };

    /// <summary>
    /// Audio and any role not listed are saved as "audio"; RoleFromDb reverses each mapping.
    /// </summary>
    private static string RoleToDb(MsSlotRole role) => role switch
    {
        MsSlotRole.Block => "bloco",
        MsSlotRole.Opening => "abertura",
        MsSlotRole.BlockOut => "saida_bloco",
        MsSlotRole.BlockReturn => "volta_bloco",
        MsSlotRole.Closing => "encerramento",
        _ => "audio"
    };

    /// <summary>
    /// Unknown text maps to Audio, the same fallback RoleToDb uses for unlisted roles.
    /// </summary>
    private static MsSlotRole RoleFromDb(string value) => value switch
    {
        "bloco" => MsSlotRole.Block,
        "abertura" => MsSlotRole.Opening,
        "saida_bloco" => MsSlotRole.BlockOut,
        "volta_bloco" => MsSlotRole.BlockReturn,
        "encerramento" => MsSlotRole.Closing,
        _ => MsSlotRole.Audio
    };

    /// <summary>
    /// FixedFile and any source not listed are saved as "arquivo_fixo".
    /// </summary>
    private static string SourceToDb(MsProgrammeteSource source) => source switch
    {
        MsProgrammeteSource.LatestEdition => "mais_recente",
        MsProgrammeteSource.RandomEdition => "aleatorio",
        _ => "arquivo_fixo"
    };

    /// <summary>
    /// Unknown text maps to FixedFile, matching the default in ModelRow.
    /// </summary>
    private static MsProgrammeteSource SourceFromDb(string value) => value switch
    {
        "mais_recente" => MsProgrammeteSource.LatestEdition,
        "aleatorio" => MsProgrammeteSource.RandomEdition,
        _ => MsProgrammeteSource.FixedFile
    };

    // ----------------------------------------------------------------- Eventos

    private const string EventColumns =
        "id AS Id, name AS Name, kind AS Kind, file_path AS FilePath, program_model_id AS ProgramModelId,\n" +
        "start_date AS StartDate, end_date AS EndDate, start_minute AS StartMinute, recurrence AS Recurrence,\n" +
        "weekdays AS Weekdays, timing AS Timing, enabled AS Enabled";

    /// <summary>
    /// Dates are stored as "yyyy-MM-dd" text and parsed by TryParseDate when mapped.
    /// </summary>
    private sealed class EventRow
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string Kind { get; set; } = "audio";
        public string? FilePath { get; set; }
        public int? ProgramModelId { get; set; }
        public string StartDate { get; set; } = string.Empty;
        public string? EndDate { get; set; }
        public int StartMinute { get; set; }
        public string Recurrence { get; set; } = "uma_vez";
        public string? Weekdays { get; set; }
        public string Timing { get; set; } = "aguardar";
        public bool Enabled { get; set; }
    }

    public async Task<IReadOnlyList<MsEvent>> GetEventsAsync()
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Events are sorted by start minute, then id.
        var rows = await connection.QueryAsync<EventRow>($"SELECT {EventColumns} FROM ms_events ORDER BY start_minute, id;");
        var events = rows.Select(MapEvent).ToList();

        // Carrega as exceções num único passe em vez de uma consulta por evento.
        var exceptions = (await connection.QueryAsync<(long EventId, string Day)>(
            "SELECT event_id, skip_date FROM ms_event_exceptions;")).ToList();
        // Exceptions pointing to an event not in the list, or holding an unparsable date, are
        // silently dropped.
        var byId = events.ToDictionary(e => e.Id);
        foreach (var (eventId, day) in exceptions)
        {
            if (byId.TryGetValue((int)eventId, out var ev) && TryParseDate(day) is { } date)
                ev.Exceptions.Add(date);
        }
        return events;
    }

    public async Task<MsEvent?> GetEventAsync(int id)
    {
        // Loads every event with its exceptions and filters in memory; returns null when the id is
        // absent.
        return (await GetEventsAsync()).FirstOrDefault(e => e.Id == id);
    }

    public async Task<int> SaveEventAsync(MsEvent ev)
    {
        if (ev.Kind == MsEventKind.CueTone && string.IsNullOrWhiteSpace(ev.FilePath))
            throw new ArgumentException("Escolha o arquivo de áudio do evento.", nameof(ev));
        if (ev.Kind == MsEventKind.Program && ev.ProgramModelId is null)
            throw new ArgumentException("Escolha o programa do evento.", nameof(ev));
        // The end-date check also applies to one-time events, even though their end date is not
        // saved.
        if (ev.EndDate is { } end && end < ev.StartDate)
            throw new ArgumentException("A data final é antes da data inicial.", nameof(ev));

        // File path is kept only for CueTone and the program id only for Program, so a row never
        // carries both. The end date is dropped for Once, and any timing other than Absolute is
        // saved as "aguardar".
        var parameters = new
        {
            ev.Id,
            Name = (ev.Name ?? string.Empty).Trim(),
            Kind = ev.Kind == MsEventKind.Program ? "programa" : "audio",
            FilePath = ev.Kind == MsEventKind.CueTone ? NullIfBlank(ev.FilePath) : null,
            ProgramModelId = ev.Kind == MsEventKind.Program ? ev.ProgramModelId : null,
            StartDate = ev.StartDate.ToString("yyyy-MM-dd"),
            EndDate = ev.Recurrence != MsRecurrence.Once ? ev.EndDate?.ToString("yyyy-MM-dd") : null,
            StartMinute = Math.Clamp(ev.StartMinute, 0, 24 * 60 - 1),
            Recurrence = ev.Recurrence switch
            {
                MsRecurrence.Daily => "todo_dia",
                MsRecurrence.Weekly => "dias_semana",
                MsRecurrence.Monthly => "todo_mes",
                _ => "uma_vez"
            },
            Weekdays = string.Join(",", ev.Weekdays.Select(d => (int)d).OrderBy(d => d)),
            Timing = ev.Timing == MsEntryTiming.Absolute ? "fixo" : "aguardar",
            ev.Enabled
        };

        using var connection = _connectionFactory.CreateOpenConnection();
        using var transaction = connection.BeginTransaction();

        // An Id of 0 inserts a new event; otherwise the row is updated and its exceptions are
        // rebuilt.
        if (ev.Id == 0)
        {
            var newId = await connection.ExecuteScalarAsync<long>(
                """
                INSERT INTO ms_events (name, kind, file_path, program_model_id, start_date, end_date, start_minute, recurrence,
                    weekdays, timing, enabled)
                VALUES (@Name, @Kind, @FilePath, @ProgramModelId, @StartDate, @EndDate, @StartMinute, @Recurrence,
                    @Weekdays, @Timing, @Enabled);
                SELECT last_insert_rowid();
                """,
                parameters, transaction);
            ev.Id = (int)newId;
        }
        else
        {
            await connection.ExecuteAsync(
                """
                UPDATE ms_events SET name = @Name, kind = @Kind, file_path = @FilePath, program_model_id = @ProgramModelId,
                    start_date = @StartDate, end_date = @EndDate, start_minute = @StartMinute, recurrence = @Recurrence,
                    weekdays = @Weekdays, timing = @Timing, enabled = @Enabled, updated_at = datetime('now')
                WHERE id = @Id;
                """,
                parameters, transaction);
            // Skip dates are replaced in full on update, so dates removed from ev.Exceptions are
            // deleted.
            await connection.ExecuteAsync(
                "DELETE FROM ms_event_exceptions WHERE event_id = @Id;", new { Id = ev.Id }, transaction);
        }

        foreach (var day in ev.Exceptions)
        {
            // INSERT OR IGNORE skips any row that would violate a table constraint instead of
            // failing the transaction.
            await connection.ExecuteAsync(
                "INSERT OR IGNORE INTO ms_event_exceptions (event_id, skip_date) VALUES (@Id, @Day);",
                new { Id = ev.Id, Day = day.ToString("yyyy-MM-dd") }, transaction);
        }

        transaction.Commit();
        return ev.Id;
    }

    public async Task DeleteEventAsync(int id)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Only the event row is deleted by this statement; ms_event_exceptions is not named in it.
        await connection.ExecuteAsync("DELETE FROM ms_events WHERE id = @Id;", new { Id = id });
    }

    public async Task SkipEventDayAsync(int eventId, DateOnly day)
    {
        using var connection = _connectionFactory.CreateOpenConnection();
        // Adds one skip date without loading or resaving the event; a row that would violate a
        // constraint is ignored.
        await connection.ExecuteAsync(
            "INSERT OR IGNORE INTO ms_event_exceptions (event_id, skip_date) VALUES (@Id, @Day);",
            new { Id = eventId, Day = day.ToString("yyyy-MM-dd") });
    }

    /// <summary>
    /// An unparsable start date falls back to today's local date, and any kind other than
    /// "programa" maps to CueTone.
    /// </summary>
    private static MsEvent MapEvent(EventRow r) => new()
    {
        Id = r.Id,
        Name = r.Name ?? string.Empty,
        Kind = r.Kind == "programa" ? MsEventKind.Program : MsEventKind.CueTone,
        FilePath = r.FilePath,
        ProgramModelId = r.ProgramModelId,
        StartDate = TryParseDate(r.StartDate) ?? DateOnly.FromDateTime(DateTime.Today),
        EndDate = TryParseDate(r.EndDate),
        StartMinute = r.StartMinute,
        Recurrence = r.Recurrence switch
        {
            "todo_dia" => MsRecurrence.Daily,
            "dias_semana" => MsRecurrence.Weekly,
            "todo_mes" => MsRecurrence.Monthly,
            _ => MsRecurrence.Once
        },
        Weekdays = ParseWeekdays(r.Weekdays),
        Timing = r.Timing == "fixo" ? MsEntryTiming.Absolute : MsEntryTiming.WaitForBoundary,
        Enabled = r.Enabled
    };

    /// <summary>
    /// Accepts only the exact "yyyy-MM-dd" form; null or any other text gives null.
    /// </summary>
    private static DateOnly? TryParseDate(string? value) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", out var date) ? date : null;

    /// <summary>
    /// Besides mapping blank to null, trims surrounding whitespace from the values it keeps.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
