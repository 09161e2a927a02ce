-- Studio database: library, on-air and event lists, carts, settings, scheduler, commercials,
-- play log, watchdog, licence cache, streaming sources, clocks and programs, backups and
-- sequence lists. Enum values are stored as their integer value (category kind as its name).

CREATE TABLE categories (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT NOT NULL,
    kind        TEXT NOT NULL DEFAULT 'Music',
    color_hex   TEXT NOT NULL DEFAULT '#3A3F44',
    icon        TEXT,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    is_system   INTEGER NOT NULL DEFAULT 0
);

INSERT INTO categories (name, kind, color_hex, sort_order, is_system) VALUES
    ('Músicas', 'Music', '#3A3F44', 1, 1),
    ('Vinhetas', 'Vinheta', '#2E86AB', 2, 1),
    ('Exclusão', 'Exclusion', '#8E2C2C', 3, 1);

CREATE TABLE tracks (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    file_path        TEXT NOT NULL,
    file_hash        TEXT NOT NULL DEFAULT '',
    title            TEXT NOT NULL DEFAULT '',
    artist           TEXT,
    album            TEXT,
    year             INTEGER,
    genre            TEXT,
    category_id      INTEGER REFERENCES categories(id) ON DELETE SET NULL,
    duration_ms      INTEGER NOT NULL DEFAULT 0,
    sample_rate      INTEGER,
    channels         INTEGER,
    bitrate_kbps     INTEGER,
    integrated_lufs  REAL,
    peak_db          REAL,
    cue_in_ms        INTEGER NOT NULL DEFAULT 0,
    cue_out_ms       INTEGER,
    intro_ms         INTEGER NOT NULL DEFAULT 0,
    fade_in_ms       INTEGER NOT NULL DEFAULT 0,
    fade_out_ms      INTEGER NOT NULL DEFAULT 0,
    cover_art_path   TEXT,
    play_count       INTEGER NOT NULL DEFAULT 0,
    last_played_at   TEXT,
    is_deleted       INTEGER NOT NULL DEFAULT 0,
    is_system        INTEGER NOT NULL DEFAULT 0,
    added_at         TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
    updated_at       TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
);
CREATE INDEX ix_tracks_file_path ON tracks (file_path);
CREATE INDEX ix_tracks_category ON tracks (category_id);

CREATE TABLE playlists (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT NOT NULL,
    kind        INTEGER NOT NULL DEFAULT 0,
    created_at  TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
);

-- Playlist 1 is the on-air list.
INSERT INTO playlists (id, name, kind) VALUES (1, 'PLAYBACK', 0);

CREATE TABLE playlist_items (
    id                       INTEGER PRIMARY KEY AUTOINCREMENT,
    playlist_id              INTEGER NOT NULL REFERENCES playlists(id) ON DELETE CASCADE,
    position                 INTEGER NOT NULL DEFAULT 0,
    item_type                INTEGER NOT NULL DEFAULT 0,
    track_id                 INTEGER,
    streaming_source_id      INTEGER,
    command_payload          TEXT,
    planned_start            TEXT,
    planned_end              TEXT,
    actual_start             TEXT,
    actual_end               TEXT,
    expires_at               TEXT,
    status                   INTEGER NOT NULL DEFAULT 0,
    scheduler_occurrence_id  INTEGER,
    campaign_id              INTEGER,
    client_id                INTEGER
);
CREATE INDEX ix_playlist_items_playlist ON playlist_items (playlist_id, position);

CREATE TABLE cart_banks (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT NOT NULL,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    is_system   INTEGER NOT NULL DEFAULT 0
);

INSERT INTO cart_banks (name, sort_order, is_system) VALUES ('GERAL', 0, 1);

CREATE TABLE carts (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    bank_id       INTEGER NOT NULL REFERENCES cart_banks(id) ON DELETE CASCADE,
    slot_number   INTEGER NOT NULL,
    name          TEXT NOT NULL DEFAULT '',
    track_id      INTEGER,
    color_hex     TEXT NOT NULL DEFAULT '#2E86AB',
    hotkey        TEXT,
    loop_enabled  INTEGER NOT NULL DEFAULT 0,
    fade_in_ms    INTEGER NOT NULL DEFAULT 0,
    fade_out_ms   INTEGER NOT NULL DEFAULT 0,
    volume_db     REAL NOT NULL DEFAULT 0
);
CREATE INDEX ix_carts_bank ON carts (bank_id, slot_number);

CREATE TABLE settings (
    key         TEXT PRIMARY KEY,
    value       TEXT,
    updated_at  TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
);

CREATE TABLE scheduler_definitions (
    id                    INTEGER PRIMARY KEY AUTOINCREMENT,
    name                  TEXT NOT NULL,
    item_type             INTEGER NOT NULL,
    target_id             INTEGER,
    target_payload        TEXT,
    recurrence_type       INTEGER NOT NULL,
    recurrence_config     TEXT,
    start_time            TEXT NOT NULL DEFAULT '00:00:00',
    is_hard_time          INTEGER NOT NULL DEFAULT 1,
    own_window            INTEGER NOT NULL DEFAULT 0,
    max_delay_minutes     INTEGER,
    priority              INTEGER NOT NULL DEFAULT 100,
    enabled               INTEGER NOT NULL DEFAULT 1,
    valid_from            TEXT,
    valid_until           TEXT,
    event_group           TEXT NOT NULL DEFAULT 'Padrão',
    lock_player_controls  INTEGER NOT NULL DEFAULT 0,
    created_at            TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
    updated_at            TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
);

CREATE TABLE scheduler_occurrences (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    definition_id  INTEGER NOT NULL REFERENCES scheduler_definitions(id) ON DELETE CASCADE,
    occurrence_at  TEXT NOT NULL,
    status         INTEGER NOT NULL DEFAULT 0,
    triggered_at   TEXT,
    created_at     TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
);
CREATE INDEX ix_scheduler_occurrences_due ON scheduler_occurrences (status, occurrence_at);
CREATE INDEX ix_scheduler_occurrences_definition ON scheduler_occurrences (definition_id, occurrence_at);

CREATE TABLE clients (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT NOT NULL,
    company     TEXT,
    document    TEXT,
    phone       TEXT,
    whatsapp    TEXT,
    email       TEXT,
    ramo        TEXT,
    notes       TEXT,
    is_deleted  INTEGER NOT NULL DEFAULT 0,
    created_at  TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
);

CREATE TABLE campaigns (
    id                          INTEGER PRIMARY KEY AUTOINCREMENT,
    client_id                   INTEGER NOT NULL,
    name                        TEXT NOT NULL,
    start_date                  TEXT NOT NULL,
    end_date                    TEXT NOT NULL,
    insertions_contracted_total INTEGER NOT NULL DEFAULT 0,
    distribution_mode           INTEGER NOT NULL DEFAULT 0,
    weekdays_mask               INTEGER NOT NULL DEFAULT 127,
    time_windows                TEXT NOT NULL DEFAULT '[]',
    min_interval_minutes        INTEGER NOT NULL DEFAULT 20,
    active                      INTEGER NOT NULL DEFAULT 1,
    created_at                  TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
);

CREATE TABLE commercial_spots (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    campaign_id        INTEGER NOT NULL REFERENCES campaigns(id) ON DELETE CASCADE,
    track_id           INTEGER NOT NULL,
    insertions_per_day INTEGER NOT NULL DEFAULT 1,
    priority           INTEGER NOT NULL DEFAULT 100,
    valid_from         TEXT,
    valid_until        TEXT,
    is_temporary       INTEGER NOT NULL DEFAULT 0,
    replaces_spot_id   INTEGER REFERENCES commercial_spots(id) ON DELETE SET NULL
);

CREATE TABLE play_log (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    played_at       TEXT NOT NULL,
    item_type       TEXT NOT NULL DEFAULT 'track',
    track_id        INTEGER,
    cart_id         INTEGER,
    campaign_id     INTEGER,
    client_id       INTEGER,
    client_name     TEXT,
    campaign_name   TEXT,
    title_snapshot  TEXT NOT NULL DEFAULT '',
    artist_snapshot TEXT,
    duration_ms     INTEGER,
    source          TEXT NOT NULL DEFAULT 'manual',
    status          TEXT NOT NULL DEFAULT 'tocado',
    operator_id     INTEGER
);
CREATE INDEX ix_play_log_played_at ON play_log (played_at);

CREATE TABLE watchdog_events (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    occurred_at   TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
    kind          TEXT NOT NULL DEFAULT '',
    detail        TEXT,
    action_taken  TEXT,
    resolved_at   TEXT
);

-- One row at most: the last validated licence token.
CREATE TABLE license_cache (
    id                   INTEGER PRIMARY KEY CHECK (id = 1),
    installation_id      TEXT NOT NULL,
    license_id           TEXT NOT NULL,
    plan                 TEXT NOT NULL,
    features_json        TEXT NOT NULL DEFAULT '[]',
    issued_at            TEXT NOT NULL,
    expires_at           TEXT NOT NULL,
    offline_valid_until  TEXT NOT NULL,
    last_validated_at    TEXT NOT NULL,
    token_blob           TEXT NOT NULL,
    signature            TEXT NOT NULL
);

CREATE TABLE streaming_sources (
    id                      INTEGER PRIMARY KEY AUTOINCREMENT,
    name                    TEXT NOT NULL,
    kind                    INTEGER NOT NULL DEFAULT 0,
    url                     TEXT NOT NULL DEFAULT '',
    reconnect_attempts      INTEGER NOT NULL DEFAULT 5,
    reconnect_interval_sec  INTEGER NOT NULL DEFAULT 10,
    fallback_playlist_id    INTEGER,
    is_enabled              INTEGER NOT NULL DEFAULT 1,
    username                TEXT NOT NULL DEFAULT 'source',
    bitrate_kbps            INTEGER NOT NULL DEFAULT 128,
    audio_format            TEXT NOT NULL DEFAULT 'mp3',
    is_output               INTEGER NOT NULL DEFAULT 0,
    host                    TEXT,
    port                    INTEGER,
    mount                   TEXT,
    password                TEXT
);

CREATE TABLE clocks (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    name       TEXT NOT NULL,
    color_hex  TEXT NOT NULL DEFAULT '#1565C0'
);

CREATE TABLE clock_items (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    clock_id     INTEGER NOT NULL REFERENCES clocks(id) ON DELETE CASCADE,
    position     INTEGER NOT NULL,
    kind         INTEGER NOT NULL,
    category_id  INTEGER,
    folder_path  TEXT,
    track_id     INTEGER,
    label        TEXT
);
CREATE INDEX ix_clock_items_clock ON clock_items (clock_id, position);

CREATE TABLE programs (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    name           TEXT NOT NULL,
    clock_id       INTEGER NOT NULL REFERENCES clocks(id) ON DELETE CASCADE,
    start_hour     INTEGER NOT NULL,
    end_hour       INTEGER NOT NULL DEFAULT 24,
    -- bit n = DayOfWeek n (Sunday = bit 0)
    weekdays_mask  INTEGER NOT NULL DEFAULT 127,
    color_hex      TEXT NOT NULL DEFAULT '#2E7D32',
    enabled        INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE backups (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    kind        TEXT NOT NULL,
    file_path   TEXT NOT NULL,
    size_bytes  INTEGER NOT NULL DEFAULT 0,
    status      TEXT NOT NULL DEFAULT 'ok',
    created_at  TEXT NOT NULL DEFAULT (strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime'))
);

CREATE TABLE seq_lists (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT NOT NULL,
    file_path   TEXT NOT NULL,
    position    INTEGER NOT NULL DEFAULT 0,
    created_at  TEXT NOT NULL DEFAULT (datetime('now', 'localtime')),
    updated_at  TEXT NOT NULL DEFAULT (datetime('now', 'localtime'))
);
