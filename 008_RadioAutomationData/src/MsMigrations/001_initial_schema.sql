-- Grid-generator database: settings, source folders, block templates, programs and their slots,
-- calendar events, the scanned inventory, pool cycles and the generated grids. Enum values are
-- stored as the lower-case text MidiaSchedulerRepository writes; grid item kinds as their name.

CREATE TABLE settings (
    key         TEXT PRIMARY KEY,
    value       TEXT,
    updated_at  TEXT NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE ms_block_templates (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    name          TEXT NOT NULL,
    steps_json    TEXT NOT NULL DEFAULT '[]',
    weekdays      TEXT NOT NULL DEFAULT '',
    start_minute  INTEGER NOT NULL DEFAULT 0,
    end_minute    INTEGER NOT NULL DEFAULT 1440,
    is_builtin    INTEGER NOT NULL DEFAULT 0,
    is_default    INTEGER NOT NULL DEFAULT 0,
    created_at    TEXT NOT NULL DEFAULT (datetime('now')),
    updated_at    TEXT NOT NULL DEFAULT (datetime('now'))
);

INSERT INTO ms_block_templates (name, steps_json, weekdays, start_minute, end_minute, is_builtin, is_default) VALUES
    ('Padrão',
     '[{"Kind":"Musica","Quantity":5,"Enabled":true},{"Kind":"Comercial","Quantity":4,"Enabled":true},{"Kind":"Chamada","Quantity":1,"Enabled":true}]',
     '', 0, 1440, 1, 1);

CREATE TABLE ms_sources (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    kind                TEXT NOT NULL,
    folder_path         TEXT NOT NULL,
    include_subfolders  INTEGER NOT NULL DEFAULT 1,
    template_id         INTEGER REFERENCES ms_block_templates(id) ON DELETE CASCADE,
    position            INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ix_ms_sources_template ON ms_sources(template_id, kind);

CREATE TABLE ms_program_models (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    name               TEXT NOT NULL,
    kind               TEXT NOT NULL DEFAULT 'programa',
    break_commercials  INTEGER NOT NULL DEFAULT 0,
    break_chamadas     INTEGER NOT NULL DEFAULT 0,
    break_hora_certa   INTEGER NOT NULL DEFAULT 0,
    break_after_last   INTEGER NOT NULL DEFAULT 0,
    comerciais_folder  TEXT,
    chamadas_folder    TEXT,
    edition_folder     TEXT,
    programete_source  TEXT NOT NULL DEFAULT 'arquivo_fixo',
    programete_folder  TEXT,
    created_at         TEXT NOT NULL DEFAULT (datetime('now')),
    updated_at         TEXT NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE ms_program_slots (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    model_id   INTEGER NOT NULL REFERENCES ms_program_models(id) ON DELETE CASCADE,
    role       TEXT NOT NULL DEFAULT 'bloco',
    position   INTEGER NOT NULL DEFAULT 0,
    file_path  TEXT
);
CREATE INDEX ix_ms_program_slots_model ON ms_program_slots(model_id, position);

-- program_model_id has no foreign key: an event keeps the id of a deleted program, and the
-- health check reports it.
CREATE TABLE ms_events (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    name              TEXT NOT NULL DEFAULT '',
    kind              TEXT NOT NULL DEFAULT 'audio',
    file_path         TEXT,
    program_model_id  INTEGER,
    start_date        TEXT NOT NULL,
    end_date          TEXT,
    start_minute      INTEGER NOT NULL DEFAULT 0,
    recurrence        TEXT NOT NULL DEFAULT 'uma_vez',
    weekdays          TEXT NOT NULL DEFAULT '',
    timing            TEXT NOT NULL DEFAULT 'aguardar',
    enabled           INTEGER NOT NULL DEFAULT 1,
    created_at        TEXT NOT NULL DEFAULT (datetime('now')),
    updated_at        TEXT NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE ms_event_exceptions (
    event_id   INTEGER NOT NULL REFERENCES ms_events(id) ON DELETE CASCADE,
    skip_date  TEXT NOT NULL,
    PRIMARY KEY (event_id, skip_date)
);

CREATE TABLE ms_inventory (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    file_path    TEXT NOT NULL UNIQUE,
    source_kind  TEXT NOT NULL,
    title        TEXT,
    artist       TEXT,
    size_bytes   INTEGER NOT NULL DEFAULT 0,
    modified_at  TEXT,
    duration_ms  INTEGER NOT NULL DEFAULT 0,
    is_valid     INTEGER NOT NULL DEFAULT 1,
    warning      TEXT,
    scanned_at   TEXT NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE ms_cycles (
    pool_key        TEXT PRIMARY KEY,
    remaining_json  TEXT NOT NULL DEFAULT '[]',
    recent_json     TEXT NOT NULL DEFAULT '[]',
    cycle_number    INTEGER NOT NULL DEFAULT 1,
    updated_at      TEXT NOT NULL DEFAULT (datetime('now'))
);

CREATE TABLE ms_grids (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    grid_date      TEXT NOT NULL UNIQUE,
    status         TEXT NOT NULL,
    warnings_json  TEXT NOT NULL DEFAULT '',
    generated_at   TEXT NOT NULL,
    approved_at    TEXT
);

CREATE TABLE ms_grid_items (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    grid_id        INTEGER NOT NULL REFERENCES ms_grids(id) ON DELETE CASCADE,
    seq            INTEGER NOT NULL,
    planned_start  TEXT NOT NULL,
    kind           TEXT NOT NULL,
    file_path      TEXT,
    title          TEXT,
    artist         TEXT,
    duration_ms    INTEGER NOT NULL DEFAULT 0,
    block_no       INTEGER NOT NULL DEFAULT 0,
    is_fixed       INTEGER NOT NULL DEFAULT 0,
    source_ref     TEXT
);
CREATE INDEX ix_ms_grid_items_grid ON ms_grid_items(grid_id, seq);
