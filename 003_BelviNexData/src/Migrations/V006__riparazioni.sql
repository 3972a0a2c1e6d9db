-- V006 repairs: repair sheets, history, spare parts, encrypted unlock data, legacy barcodes,
-- public tracking links.

CREATE TABLE repairs (
    id                INTEGER PRIMARY KEY,
    numbering         TEXT NOT NULL,
    number            INTEGER NOT NULL,
    site_code         TEXT NOT NULL,
    current_site_code TEXT,
    origin_site_code  TEXT,
    customer_id       INTEGER,
    status            TEXT NOT NULL DEFAULT 'accettato',
    device_type       TEXT,
    brand             TEXT,
    model             TEXT,
    imei              TEXT,
    serial            TEXT,
    color             TEXT,
    issue             TEXT NOT NULL DEFAULT '',
    cosmetic_state    TEXT,
    accessories       TEXT,
    diagnosis         TEXT,
    work_performed    TEXT,
    notes             TEXT,
    internal_notes    TEXT,
    estimate_cents    INTEGER,
    deposit_cents     INTEGER NOT NULL DEFAULT 0,
    total_cents       INTEGER,
    technician_id     INTEGER REFERENCES operators(id),
    operator_id       INTEGER REFERENCES operators(id),
    terminal_id       INTEGER,
    promised_at       TEXT,
    completed_at      TEXT,
    delivered_at      TEXT,
    cancelled_at      TEXT,
    cancel_reason     TEXT,
    sale_id           INTEGER,
    idempotency_key   TEXT,
    source            TEXT,
    source_key        TEXT,
    created_at        TEXT NOT NULL,
    updated_at        TEXT,
    version           INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE repair_events (
    id          INTEGER PRIMARY KEY,
    repair_id   INTEGER NOT NULL,
    at          TEXT NOT NULL,
    operator_id INTEGER REFERENCES operators(id),
    terminal_id INTEGER,
    kind        TEXT NOT NULL,
    from_status TEXT,
    to_status   TEXT,
    note        TEXT
);

CREATE TABLE repair_parts (
    id               INTEGER PRIMARY KEY,
    repair_id        INTEGER NOT NULL,
    product_id       INTEGER,
    description      TEXT NOT NULL DEFAULT '',
    quantity         REAL NOT NULL DEFAULT 1,
    status           TEXT NOT NULL DEFAULT 'prenotato',
    unit_cost_cents  INTEGER,
    unit_price_cents INTEGER,
    movement_id      INTEGER,
    stock_site_code  TEXT,
    created_at       TEXT,
    updated_at       TEXT
);

-- One secret per repair (ON CONFLICT(repair_id), INSERT OR REPLACE); cipher_text/nonce are
-- encrypted bytes.
CREATE TABLE repair_secrets (
    repair_id    INTEGER NOT NULL PRIMARY KEY,
    cipher_text  BLOB NOT NULL,
    nonce        BLOB NOT NULL,
    key_id       TEXT NOT NULL,
    created_at   TEXT NOT NULL,
    expires_at   TEXT,
    accessed_at  TEXT,
    access_count INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE repair_barcode_aliases (
    barcode       TEXT NOT NULL PRIMARY KEY,
    repair_id     INTEGER NOT NULL,
    source_ref    TEXT,
    source_sha256 TEXT,
    preferred     INTEGER NOT NULL DEFAULT 0,
    created_at    TEXT,
    created_by    INTEGER
);

CREATE TABLE repair_tracking (
    repair_id       INTEGER NOT NULL PRIMARY KEY,
    repair_key      TEXT NOT NULL,
    token_cipher    BLOB,
    token_nonce     BLOB,
    token_hash      TEXT,
    message         TEXT NOT NULL DEFAULT '',
    enabled         INTEGER NOT NULL DEFAULT 1,
    issued_at       TEXT,
    updated_at      TEXT,
    version         INTEGER NOT NULL DEFAULT 1,
    revision        INTEGER NOT NULL DEFAULT 0,
    payload         TEXT,
    fingerprint     TEXT,
    link_version    INTEGER,
    last_revision   INTEGER,
    last_attempt_at TEXT,
    last_sent_at    TEXT,
    last_error      TEXT
);
