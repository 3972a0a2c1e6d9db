-- V013 website synchronisation: link settings (singleton id 1), send log, outbox of payloads
-- and their delivery attempts.

-- Row id 1 is created by SiteSyncStore with INSERT OR IGNORE (id, updated_at) before any write,
-- so every other column carries its default; reads tolerate a missing row.
CREATE TABLE site_sync_settings (
    id               INTEGER PRIMARY KEY,
    site_url         TEXT NOT NULL DEFAULT 'https://www.shop.example',
    device_name      TEXT,
    link_id          TEXT,
    token_protected  TEXT,
    token_hash       TEXT,
    status           TEXT NOT NULL DEFAULT 'none',
    pending_until    TEXT,
    linked_at        TEXT,
    auto_enabled     INTEGER NOT NULL DEFAULT 0,
    interval_minutes INTEGER NOT NULL DEFAULT 30,
    last_revision    INTEGER,
    last_sent_at     TEXT,
    last_result      TEXT,
    last_error       TEXT,
    last_products    INTEGER,
    last_stock       INTEGER,
    link_version     INTEGER NOT NULL DEFAULT 1,
    last_attempt_at  TEXT,
    updated_at       TEXT
);

CREATE TABLE site_sync_log (
    id          INTEGER PRIMARY KEY,
    at          TEXT NOT NULL,
    kind        TEXT NOT NULL,
    revision    INTEGER,
    products    INTEGER,
    stock       INTEGER,
    status_code INTEGER,
    message     TEXT,
    operator_id INTEGER
);

-- At most one row per link_version is pending/dispatching/uncertain (enforced by the store).
CREATE TABLE site_sync_outbox (
    id              INTEGER PRIMARY KEY,
    link_version    INTEGER NOT NULL,
    site_url        TEXT NOT NULL,
    revision        INTEGER NOT NULL,
    generated_at    TEXT,
    payload_json    TEXT NOT NULL,
    payload_hash    TEXT NOT NULL,
    products        INTEGER NOT NULL DEFAULT 0,
    stock           INTEGER NOT NULL DEFAULT 0,
    state           TEXT NOT NULL DEFAULT 'pending',
    attempts        INTEGER NOT NULL DEFAULT 0,
    version         INTEGER NOT NULL DEFAULT 1,
    last_attempt_at TEXT,
    status_code     INTEGER,
    message         TEXT,
    resolution_note TEXT,
    operator_id     INTEGER,
    created_at      TEXT,
    updated_at      TEXT
);

CREATE TABLE site_sync_attempts (
    outbox_id   INTEGER NOT NULL,
    attempt     INTEGER NOT NULL,
    started_at  TEXT NOT NULL,
    finished_at TEXT,
    state       TEXT NOT NULL,
    status_code INTEGER,
    message     TEXT,
    PRIMARY KEY (outbox_id, attempt)
);
