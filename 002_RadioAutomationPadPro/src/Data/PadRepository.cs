/*
 * Persists the pad's profiles, mixer channels, button bindings, paired devices and profile
 * revision numbers in SQLite through Dapper. MigrateAsync must run before the other methods,
 * because it creates the tables and seeds the 'default' profile with one bank, eight channels and
 * revision 1. Each method opens its own short-lived connection from the shared connection string
 * and disposes it on return, so no connection or transaction spans two calls. Most reads rely on
 * Dapper mapping snake_case columns to properties. Device rows are mapped by hand so the
 * permissions JSON and ISO-8601 timestamps can be converted.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using RadioAutomation.PadPro.Services;

namespace RadioAutomation.PadPro.Data;

/// <summary>
/// Repositório SQLite do Mesa Pad Pro.
///
/// Design do banco:
/// ─────────────────────────────────────────────────────────────────────
/// PadProfile      — um conjunto de 8 canais + N bancos de botões
/// PadChannel      — metadados do canal do mesa (Player A, Cart, Master…)
/// PadButtonBank   — conjunto de botões de dispatch
/// PadButtonBinding— mapeamento botão → ação
/// PadPairedDevice — iPad pareados (token_hash, não o token em claro)
/// PadRevision     — número de revisão do profile para detecção de conflito
/// </summary>
public sealed class PadRepository
{
    /// <summary>
    /// The class keeps no state besides this connection string, and each call builds its own
    /// connection from it.
    /// </summary>
    private readonly string _connectionString;

    public PadRepository(string connectionString) => _connectionString = connectionString;

    // The SELECT * reads below return snake_case columns (profile_id -> ProfileId).
    static PadRepository() => DefaultTypeMap.MatchNamesWithUnderscores = true;

    /// <summary>
    /// Returns a new, unopened connection; each caller opens it and disposes it through its using
    /// declaration.
    /// </summary>
    private SqliteConnection Open() => new(_connectionString);

    // ─── Migrations ──────────────────────────────────────────────────

    public async Task MigrateAsync()
    {
        await using var db = Open();
        await db.OpenAsync();

        // Every statement uses IF NOT EXISTS, so migrating an existing database again leaves its
        // tables and data as they are. A table that already exists is not altered to match a
        // changed definition here.
        await db.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS pad_profiles (
                profile_id   TEXT PRIMARY KEY,
                name         TEXT NOT NULL,
                channel_count INTEGER NOT NULL DEFAULT 8,
                created_at   TEXT NOT NULL,
                updated_at   TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS pad_channels (
                profile_id   TEXT NOT NULL,
                channel_id   TEXT NOT NULL,
                name         TEXT NOT NULL,
                source_type  TEXT NOT NULL DEFAULT 'player',  -- player | cart | track | aux | master
                source_ref   TEXT,                             -- ex.: "playerA", "cartBank:1"
                sort_order   INTEGER NOT NULL DEFAULT 0,
                volume       REAL NOT NULL DEFAULT 1.0,
                gain_db      REAL NOT NULL DEFAULT 0.0,
                high_db      REAL NOT NULL DEFAULT 0.0,
                mid_db       REAL NOT NULL DEFAULT 0.0,
                low_db       REAL NOT NULL DEFAULT 0.0,
                pan          REAL NOT NULL DEFAULT 0.0,
                muted        INTEGER NOT NULL DEFAULT 0,
                on_state     INTEGER NOT NULL DEFAULT 1,
                available    INTEGER NOT NULL DEFAULT 1,
                PRIMARY KEY (profile_id, channel_id)
            );

            CREATE TABLE IF NOT EXISTS pad_button_banks (
                profile_id   TEXT NOT NULL,
                bank_id      TEXT NOT NULL,
                name         TEXT NOT NULL,
                sort_order   INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (profile_id, bank_id)
            );

            CREATE TABLE IF NOT EXISTS pad_button_bindings (
                profile_id   TEXT NOT NULL,
                bank_id      TEXT NOT NULL,
                button_id    TEXT NOT NULL,
                label        TEXT NOT NULL DEFAULT '',
                color        TEXT,
                icon         TEXT,
                action_type  TEXT NOT NULL DEFAULT 'None',
                target_id    INTEGER,
                target_payload TEXT,
                trigger_mode TEXT NOT NULL DEFAULT 'Single',
                gain_db      REAL,
                fade_ms      INTEGER,
                group_id     TEXT,
                priority     INTEGER NOT NULL DEFAULT 100,
                permission   TEXT NOT NULL DEFAULT 'Operator',
                PRIMARY KEY (profile_id, bank_id, button_id)
            );

            CREATE TABLE IF NOT EXISTS pad_macros (
                macro_id     TEXT PRIMARY KEY,
                profile_id   TEXT NOT NULL,
                name         TEXT NOT NULL,
                steps_json   TEXT NOT NULL DEFAULT '[]',
                created_at   TEXT NOT NULL,
                updated_at   TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS pad_paired_devices (
                device_id    TEXT PRIMARY KEY,
                device_name  TEXT NOT NULL,
                device_model TEXT NOT NULL,
                profile_id   TEXT NOT NULL DEFAULT 'default',
                token_hash   TEXT NOT NULL UNIQUE,
                permissions_json TEXT NOT NULL DEFAULT '{}',
                paired_at    TEXT NOT NULL,
                last_seen_at TEXT NOT NULL,
                is_active    INTEGER NOT NULL DEFAULT 1
            );

            CREATE TABLE IF NOT EXISTS pad_revisions (
                profile_id   TEXT NOT NULL,
                revision     INTEGER NOT NULL DEFAULT 1,
                published_at TEXT NOT NULL,
                published_by TEXT,
                PRIMARY KEY (profile_id)
            );
            """);

        // Seed perfil padrão se não existir
        await db.ExecuteAsync("""
            INSERT OR IGNORE INTO pad_profiles (profile_id, name, channel_count, created_at, updated_at)
            VALUES ('default', 'Estúdio principal', 8, datetime('now'), datetime('now'));

            INSERT OR IGNORE INTO pad_button_banks (profile_id, bank_id, name, sort_order)
            VALUES ('default', 'principal', 'Principal', 0);

            INSERT OR IGNORE INTO pad_revisions (profile_id, revision, published_at)
            VALUES ('default', 1, datetime('now'));
            """);

        // Canais padrão do mesa (8 canais)
        var defaultChannels = new[]
        {
            ("ch1", "Player A",   "playerA", 0),
            ("ch2", "Player B",   "playerB", 1),
            ("ch3", "Cartuchos",  "cart",    2),
            ("ch4", "Trilhas",    "aux1",    3),
            ("ch5", "Comercial",  "aux2",    4),
            ("ch6", "Programas",  "aux3",    5),
            ("ch7", "Auxiliar",   "aux4",    6),
            ("ch8", "Master",     "master",  7),
        };

        // Each tuple becomes one row of the default profile. Its sort_order of 0 to 7 drives the
        // ORDER BY in GetChannelsAsync, so ch1 'Player A' comes first and ch8 'Master' last.
        foreach (var (id, name, src, order) in defaultChannels)
        {
            // INSERT OR IGNORE skips a channel whose (profile_id, channel_id) already exists, so a
            // later migration does not overwrite names or mix levels set since seeding. New rows
            // take the column defaults for the mix, e.g. volume 1.0 and gain 0 dB. Each insert
            // runs as its own statement.
            await db.ExecuteAsync("""
                INSERT OR IGNORE INTO pad_channels
                    (profile_id, channel_id, name, source_type, source_ref, sort_order)
                VALUES ('default', @id, @name, 'player', @source, @order)
                """, new { id, name, source = src, order });
        }
    }

    // ─── Paired Devices ───────────────────────────────────────────────

    public async Task SaveDeviceAsync(PadDevice device)
    {
        await using var db = Open();
        await db.OpenAsync();

        // INSERT OR REPLACE first deletes any row that clashes on device_id or on the unique
        // token_hash. Re-pairing a device, even a deactivated one, therefore leaves a single row
        // with is_active back at 1. Permissions are written as JSON and times as round-trip "o"
        // strings, which MapDevice parses back.
        await db.ExecuteAsync("""
            INSERT OR REPLACE INTO pad_paired_devices
                (device_id, device_name, device_model, profile_id, token_hash,
                 permissions_json, paired_at, last_seen_at, is_active)
            VALUES (@DeviceId, @DeviceName, @DeviceModel, @ProfileId, @TokenHash,
                    @PermissionsJson, @PairedAt, @LastSeenAt, 1)
            """, new
        {
            device.DeviceId,
            device.DeviceName,
            device.DeviceModel,
            device.ProfileId,
            device.TokenHash,
            PermissionsJson = JsonSerializer.Serialize(device.Permissions),
            PairedAt = device.PairedAt.ToString("o"),
            LastSeenAt = device.LastSeenAt.ToString("o"),
        });
    }

    /// <summary>
    /// Synchronous lookup that returns null when no active device holds this hash, so a deactivated
    /// device's token no longer resolves.
    /// </summary>
    public PadDevice? FindDeviceByTokenHash(string hash)
    {
        using var db = Open();
        db.Open();

        // token_hash is UNIQUE, so at most one row can match.
        var row = db.QueryFirstOrDefault("""
            SELECT * FROM pad_paired_devices WHERE token_hash = @hash AND is_active = 1
            """, new { hash });

        return row is null ? null : MapDevice(row);
    }

    /// <summary>
    /// Writes the time in the same "o" format used at pairing. An unknown deviceId changes no row
    /// and raises no error.
    /// </summary>
    public async Task UpdateLastSeenAsync(string deviceId, DateTime at)
    {
        await using var db = Open();
        await db.OpenAsync();
        await db.ExecuteAsync(
            "UPDATE pad_paired_devices SET last_seen_at = @at WHERE device_id = @deviceId",
            new { at = at.ToString("o"), deviceId });
    }

    /// <summary>
    /// Soft delete: the row stays and still appears in GetAllDevicesAsync, but
    /// FindDeviceByTokenHash and GetProfileByDeviceAsync skip it.
    /// </summary>
    public async Task DeactivateDeviceAsync(string deviceId)
    {
        await using var db = Open();
        await db.OpenAsync();
        await db.ExecuteAsync(
            "UPDATE pad_paired_devices SET is_active = 0 WHERE device_id = @deviceId",
            new { deviceId });
    }

    public async Task<IReadOnlyList<PadDevice>> GetAllDevicesAsync()
    {
        await using var db = Open();
        await db.OpenAsync();
        // Includes inactive devices. paired_at is compared as text, and because the "o" format
        // puts the year first in fixed-width fields, that text order follows time order, newest
        // first.
        var rows = await db.QueryAsync("SELECT * FROM pad_paired_devices ORDER BY paired_at DESC");
        return rows.Select(MapDevice).ToList();
    }

    /// <summary>
    /// Built by hand rather than through the snake_case type map, because the permissions JSON and
    /// the timestamp strings need converting.
    /// </summary>
    private static PadDevice MapDevice(dynamic row)
    {
        // A stored JSON 'null' deserializes to null and falls back to a new PadPermissions. The
        // column default '{}' yields an instance with default property values.
        var perms = JsonSerializer.Deserialize<PadPermissions>((string)row.permissions_json) ?? new();
        // is_active comes back from SQLite as an integer, so it is compared with 1 to produce the
        // bool.
        return new PadDevice
        {
            DeviceId = (string)row.device_id,
            DeviceName = (string)row.device_name,
            DeviceModel = (string)row.device_model,
            ProfileId = (string)row.profile_id,
            TokenHash = (string)row.token_hash,
            Permissions = perms,
            PairedAt = DateTime.Parse(row.paired_at),
            LastSeenAt = DateTime.Parse(row.last_seen_at),
            IsActive = row.is_active == 1,
        };
    }

    // ─── Channels ─────────────────────────────────────────────────────

    public async Task<PadProfileInfo?> GetProfileByDeviceAsync(string deviceId)
    {
        await using var db = Open();
        await db.OpenAsync();

        // The profile is reached through the device row. A deactivated device, or one whose
        // profile_id has no pad_profiles row, yields null.
        return await db.QueryFirstOrDefaultAsync<PadProfileInfo>("""
            SELECT p.profile_id, p.name, p.channel_count
            FROM pad_profiles p
            JOIN pad_paired_devices d ON d.profile_id = p.profile_id
            WHERE d.device_id = @deviceId AND d.is_active = 1
            """, new { deviceId });
    }

    public async Task<PadChannel?> GetChannelAsync(string profileId, string channelId)
    {
        await using var db = Open();
        await db.OpenAsync();

        // Null when the (profile, channel) pair has no row.
        return await db.QueryFirstOrDefaultAsync<PadChannel>("""
            SELECT * FROM pad_channels
            WHERE profile_id = @profileId AND channel_id = @channelId
            """, new { profileId, channelId });
    }

    public async Task<IReadOnlyList<PadChannel>> GetChannelsAsync(string profileId)
    {
        await using var db = Open();
        await db.OpenAsync();

        // Ordered by sort_order, so the seeded profile returns ch1 through ch8. An unknown profile
        // yields an empty list.
        var rows = await db.QueryAsync<PadChannel>("""
            SELECT * FROM pad_channels
            WHERE profile_id = @profileId
            ORDER BY sort_order
            """, new { profileId });

        return rows.ToList();
    }

    public async Task UpdateChannelAsync(PadChannel channel)
    {
        await using var db = Open();
        await db.OpenAsync();

        // Writes only the mix values. Name, source, sort_order and available stay as they are, and
        // a channel with no row is not created. Muted and On are stored as 0 or 1 to match the
        // INTEGER columns.
        await db.ExecuteAsync("""
            UPDATE pad_channels
            SET volume=@Volume, gain_db=@GainDb, high_db=@HighDb,
                mid_db=@MidDb, low_db=@LowDb, pan=@Pan,
                muted=@Muted, on_state=@On
            WHERE profile_id=@ProfileId AND channel_id=@ChannelId
            """, new
        {
            channel.Volume,
            channel.GainDb,
            channel.HighDb,
            channel.MidDb,
            channel.LowDb,
            channel.Pan,
            Muted = channel.Muted ? 1 : 0,
            On = channel.On ? 1 : 0,
            channel.ProfileId,
            channel.ChannelId,
        });
    }

    // ─── Button Bindings ──────────────────────────────────────────────

    public async Task<PadButtonBinding?> GetButtonBindingAsync(string profileId, string bankId, string buttonId)
    {
        await using var db = Open();
        await db.OpenAsync();

        // Null when the button has no row. That is distinct from a stored binding whose
        // action_type is 'None'.
        return await db.QueryFirstOrDefaultAsync<PadButtonBinding>("""
            SELECT * FROM pad_button_bindings
            WHERE profile_id=@profileId AND bank_id=@bankId AND button_id=@buttonId
            """, new { profileId, bankId, buttonId });
    }

    public async Task<IReadOnlyList<PadButtonBinding>> GetBankBindingsAsync(string profileId, string bankId)
    {
        await using var db = Open();
        await db.OpenAsync();

        // The query has no ORDER BY, so callers cannot rely on the order of buttons within the
        // bank.
        var rows = await db.QueryAsync<PadButtonBinding>("""
            SELECT * FROM pad_button_bindings
            WHERE profile_id=@profileId AND bank_id=@bankId
            """, new { profileId, bankId });
        return rows.ToList();
    }

    public async Task SaveButtonBindingAsync(PadButtonBinding binding)
    {
        await using var db = Open();
        await db.OpenAsync();

        // The binding object itself supplies the parameters, matched by property name. INSERT OR
        // REPLACE on (profile_id, bank_id, button_id) rewrites every listed column, so a null
        // Color or GainDb stores NULL rather than keeping the previous value.
        await db.ExecuteAsync("""
            INSERT OR REPLACE INTO pad_button_bindings
                (profile_id, bank_id, button_id, label, color, icon,
                 action_type, target_id, target_payload, trigger_mode,
                 gain_db, fade_ms, group_id, priority, permission)
            VALUES (@ProfileId, @BankId, @ButtonId, @Label, @Color, @Icon,
                    @ActionType, @TargetId, @TargetPayload, @TriggerMode,
                    @GainDb, @FadeMs, @GroupId, @Priority, @Permission)
            """, binding);
    }

    // ─── Revisões ─────────────────────────────────────────────────────

    public async Task<int> GetCurrentRevisionAsync(string profileId)
    {
        await using var db = Open();
        await db.OpenAsync();

        // A profile with no revision row returns 0, Dapper's default for int, rather than 1. The
        // seeded 'default' profile starts at 1.
        return await db.QueryFirstOrDefaultAsync<int>(
            "SELECT COALESCE(revision, 1) FROM pad_revisions WHERE profile_id = @profileId",
            new { profileId });
    }

    public async Task<int> IncrementRevisionAsync(string profileId, string? publishedBy = null)
    {
        await using var db = Open();
        await db.OpenAsync();

        // One upsert statement does the whole increment. A profile with no row is inserted at
        // revision 1, and the call returns 1. An existing row has its stored value raised by one,
        // and the new value is returned, e.g. the seeded default goes from 1 to 2 on its first
        // call. RETURNING always yields a row, so QueryFirstAsync has a value to read.
        return await db.QueryFirstAsync<int>("""
            INSERT INTO pad_revisions (profile_id, revision, published_at, published_by)
            VALUES (@profileId, 1, datetime('now'), @publishedBy)
            ON CONFLICT(profile_id) DO UPDATE SET
                revision = revision + 1,
                published_at = datetime('now'),
                published_by = @publishedBy
            RETURNING revision
            """, new { profileId, publishedBy });
    }
}
