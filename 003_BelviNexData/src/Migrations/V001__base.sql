-- V001 base: migration bookkeeping, infrastructure tables, sites, operators, terminals, sessions,
-- mobile push.
-- Foreign keys to operators(id) are declared only on the business tables that
-- InitialDatabaseLoader copies (it finds operator columns through pragma_foreign_key_list);
-- every other operator/terminal reference is a plain nullable INTEGER.

CREATE TABLE eo_schema_migrations (
    version    INTEGER PRIMARY KEY,
    name       TEXT NOT NULL,
    applied_at TEXT NOT NULL
);

-- Document numbering per scope and year (StoreHelpers.NextNumber, Danea import).
CREATE TABLE counters (
    scope      TEXT NOT NULL,
    year       INTEGER NOT NULL,
    last_value INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (scope, year)
);

CREATE TABLE audit_log (
    id          INTEGER PRIMARY KEY,
    at          TEXT NOT NULL,
    operator_id INTEGER,
    terminal_id INTEGER,
    action      TEXT NOT NULL,
    entity      TEXT NOT NULL,
    entity_id   TEXT,
    before_json TEXT,
    after_json  TEXT,
    ip          TEXT
);

-- seq is the rowid: Store.Change returns last_insert_rowid() as ChangeEvent.Seq.
CREATE TABLE change_feed (
    seq       INTEGER PRIMARY KEY,
    at        TEXT NOT NULL,
    entity    TEXT NOT NULL,
    entity_id TEXT,
    action    TEXT NOT NULL,
    site_code TEXT
);

CREATE TABLE settings (
    key        TEXT NOT NULL PRIMARY KEY,
    value_json TEXT,
    updated_at TEXT
);

CREATE TABLE diagnostic_events (
    id           INTEGER PRIMARY KEY,
    at           TEXT NOT NULL,
    level        TEXT NOT NULL DEFAULT 'info',
    area         TEXT,
    code         TEXT,
    message      TEXT,
    terminal_id  INTEGER,
    operator_id  INTEGER,
    details_json TEXT
);

-- operator_id is remapped by InitialDatabaseLoader by name; it is deliberately not a foreign key.
CREATE TABLE import_runs (
    id             INTEGER PRIMARY KEY,
    source         TEXT NOT NULL,
    file_name      TEXT,
    sha256         TEXT,
    reference_date TEXT,
    started_at     TEXT NOT NULL,
    finished_at    TEXT,
    status         TEXT NOT NULL DEFAULT 'in_corso',
    summary_json   TEXT,
    operator_id    INTEGER
);

CREATE TABLE import_items (
    id           INTEGER PRIMARY KEY,
    run_id       INTEGER,
    source_type  TEXT NOT NULL,
    source_key   TEXT NOT NULL,
    target_table TEXT,
    target_id    INTEGER,
    status       TEXT NOT NULL DEFAULT 'importato',
    message      TEXT,
    source_hash  TEXT,
    UNIQUE (source_type, source_key)
);

CREATE TABLE attachments (
    id           INTEGER PRIMARY KEY,
    ref_type     TEXT NOT NULL,
    ref_id       INTEGER NOT NULL,
    file_name    TEXT NOT NULL,
    content_type TEXT,
    size_bytes   INTEGER NOT NULL DEFAULT 0,
    sha256       TEXT,
    stored_path  TEXT NOT NULL,
    uploaded_by  INTEGER,
    created_at   TEXT NOT NULL
);

CREATE TABLE sites (
    code       TEXT NOT NULL PRIMARY KEY,
    name       TEXT NOT NULL,
    is_primary INTEGER NOT NULL DEFAULT 0,
    address    TEXT,
    phone      TEXT,
    active     INTEGER NOT NULL DEFAULT 1,
    sort_order INTEGER NOT NULL DEFAULT 0
);

-- pin_hash '' marks an administrator handed over by Seeder.PrepareHandover.
CREATE TABLE operators (
    id                     INTEGER PRIMARY KEY,
    username               TEXT NOT NULL,
    display_name           TEXT NOT NULL,
    role                   TEXT NOT NULL,
    site_code              TEXT,
    pin_hash               TEXT NOT NULL DEFAULT '',
    extra_permissions_json TEXT,
    must_change_pin        INTEGER NOT NULL DEFAULT 1,
    active                 INTEGER NOT NULL DEFAULT 1,
    created_at             TEXT,
    updated_at             TEXT,
    version                INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE terminals (
    id             INTEGER PRIMARY KEY,
    site_code      TEXT,
    name           TEXT NOT NULL,
    machine_id     TEXT NOT NULL,
    status         TEXT NOT NULL DEFAULT 'pending',
    token_hash     TEXT,
    pairing_code   TEXT,
    client_version TEXT,
    os_info        TEXT,
    ip_address     TEXT,
    approved_at    TEXT,
    approved_by    INTEGER,
    revoked_at     TEXT,
    last_seen_at   TEXT,
    created_at     TEXT,
    version        INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE sessions (
    id               INTEGER PRIMARY KEY,
    operator_id      INTEGER NOT NULL,
    terminal_id      INTEGER,
    token_hash       TEXT NOT NULL,
    site_code        TEXT,
    created_at       TEXT,
    expires_at       TEXT NOT NULL,
    last_activity_at TEXT,
    revoked          INTEGER NOT NULL DEFAULT 0
);

-- One push registration per terminal (ON CONFLICT(terminal_id)).
CREATE TABLE mobile_push_devices (
    terminal_id  INTEGER NOT NULL PRIMARY KEY,
    session_id   INTEGER,
    token_hash   TEXT,
    token_cipher BLOB,
    token_nonce  BLOB,
    environment  TEXT,
    last_event   INTEGER NOT NULL DEFAULT 0,
    enabled      INTEGER NOT NULL DEFAULT 1,
    version      INTEGER NOT NULL DEFAULT 1,
    updated_at   TEXT
);

-- Read with SELECT * into the positional record MobilePushStore.Event(long Id, string Kind,
-- long EntityId, string SiteCode, string At): exactly these columns, in this order.
CREATE TABLE mobile_events (
    id        INTEGER PRIMARY KEY,
    kind      TEXT NOT NULL,
    entity_id INTEGER NOT NULL,
    site_code TEXT,
    at        TEXT NOT NULL
);
