-- V021 software updates. Must not be named V021__aggiornamenti: for that record the Migrator
-- expects the earlier branch's update_releases (manifest_json, no id), renames its four tables
-- to signed_update_* and then reruns version 21, i.e. this script.
--
-- Managed channel (ManagedUpdateStore): registered packages and one assignment per terminal.

CREATE TABLE update_releases (
    id                     INTEGER PRIMARY KEY,
    version                TEXT NOT NULL,
    sha256                 TEXT NOT NULL,
    size_bytes             INTEGER NOT NULL,
    notes                  TEXT NOT NULL DEFAULT '',
    minimum_server_version TEXT NOT NULL,
    active                 INTEGER NOT NULL DEFAULT 1,
    operator_id            INTEGER,
    created_at             TEXT NOT NULL
);

CREATE TABLE update_targets (
    terminal_id       INTEGER NOT NULL PRIMARY KEY,
    release_id        INTEGER NOT NULL,
    component         TEXT NOT NULL,
    state             TEXT NOT NULL,
    installed_version TEXT,
    detail            TEXT,
    updated_at        TEXT
);

-- Signed channel (UpdateStore), in the earlier branch's V021 layout. On databases of that branch
-- these tables are its renamed update_* tables, hence IF NOT EXISTS.
CREATE TABLE IF NOT EXISTS signed_update_releases (
    version               TEXT NOT NULL PRIMARY KEY,
    channel               TEXT,
    published_at          TEXT,
    commit_sha            TEXT,
    notes                 TEXT,
    file_name             TEXT,
    size_bytes            INTEGER,
    sha256                TEXT,
    min_server_version    TEXT,
    min_client_version    TEXT,
    schema_version        INTEGER,
    min_gateway_version   TEXT,
    min_extension_version TEXT,
    manifest_json         TEXT NOT NULL,
    verified              INTEGER NOT NULL DEFAULT 0,
    key_id                TEXT,
    package_path          TEXT,
    status                TEXT NOT NULL DEFAULT 'verified',
    imported_at           TEXT,
    imported_by           INTEGER
);

CREATE TABLE IF NOT EXISTS signed_update_rollouts (
    id                INTEGER PRIMARY KEY,
    release_version   TEXT NOT NULL,
    mode              TEXT NOT NULL,
    pilot_terminal_id INTEGER,
    state             TEXT NOT NULL,
    created_at        TEXT,
    created_by        INTEGER,
    updated_at        TEXT
);

-- terminal_id NULL is the server itself.
CREATE TABLE IF NOT EXISTS signed_update_targets (
    id                INTEGER PRIMARY KEY,
    terminal_id       INTEGER,
    release_version   TEXT NOT NULL,
    rollout_id        INTEGER,
    state             TEXT NOT NULL,
    progress          INTEGER NOT NULL DEFAULT 0,
    message           TEXT,
    error             TEXT,
    deferred_until    TEXT,
    installed_version TEXT,
    assigned_at       TEXT,
    assigned_by       INTEGER,
    updated_at        TEXT
);

CREATE TABLE IF NOT EXISTS signed_update_events (
    id              INTEGER PRIMARY KEY,
    at              TEXT NOT NULL,
    terminal_id     INTEGER,
    release_version TEXT,
    kind            TEXT NOT NULL,
    message         TEXT,
    details_json    TEXT
);
