-- V012 phone top-ups: recharge sessions opened for a connector or the app, imported recharge
-- receipts, Kolme top-up orders.

-- id is a Guid; expires_at is epoch milliseconds (INTEGER), unlike the ISO text used elsewhere.
CREATE TABLE recharge_sessions (
    id         TEXT NOT NULL PRIMARY KEY,
    site_code  TEXT NOT NULL,
    agent_id   TEXT,
    created_by INTEGER,
    status     TEXT NOT NULL,
    transport  TEXT,
    expires_at INTEGER NOT NULL,
    created_at TEXT
);

CREATE TABLE recharge_receipts (
    id            INTEGER PRIMARY KEY,
    external_id   TEXT NOT NULL,
    session_id    TEXT,
    site_code     TEXT NOT NULL,
    agent_id      TEXT,
    phone         TEXT,
    description   TEXT,
    amount_cents  INTEGER NOT NULL DEFAULT 0,
    receipt_text  TEXT,
    source_url    TEXT,
    print_status  TEXT NOT NULL DEFAULT 'ready',
    print_message TEXT,
    printed_at    TEXT,
    sale_id       INTEGER,
    created_at    TEXT
);

-- id is the same Guid as its recharge_sessions row; operator_id is the Kolme carrier code, not
-- an operator.
CREATE TABLE kolme_orders (
    id           TEXT NOT NULL PRIMARY KEY,
    site_code    TEXT NOT NULL,
    created_by   INTEGER,
    phone        TEXT,
    operator_id  TEXT,
    size_id      TEXT,
    description  TEXT,
    amount_cents INTEGER NOT NULL DEFAULT 0,
    baseline_id  TEXT,
    status       TEXT NOT NULL DEFAULT 'prepared',
    receipt_id   INTEGER,
    created_at   TEXT
);
