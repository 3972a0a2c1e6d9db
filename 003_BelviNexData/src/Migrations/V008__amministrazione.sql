-- V008 administrative deadlines (recurring series, payments, revocations) and treasury accounts,
-- bank movements and bank-file imports.

-- UNIQUE(series_id, due_date): AdminStore.Generate relies on INSERT OR IGNORE skipping recurring
-- copies already generated (NULL series_id never conflicts).
CREATE TABLE admin_payments (
    id            INTEGER PRIMARY KEY,
    category      TEXT NOT NULL DEFAULT 'altro',
    description   TEXT NOT NULL DEFAULT '',
    counterpart   TEXT,
    amount_cents  INTEGER NOT NULL DEFAULT 0,
    due_date      TEXT NOT NULL,
    status        TEXT NOT NULL DEFAULT 'da_pagare',
    recurrence    TEXT NOT NULL DEFAULT 'nessuna',
    site_code     TEXT,
    notes         TEXT,
    owner_id      INTEGER,
    request_id    TEXT,
    series_id     INTEGER,
    paid_cents    INTEGER NOT NULL DEFAULT 0,
    paid_at       TEXT,
    attachment_id INTEGER,
    created_at    TEXT,
    updated_at    TEXT,
    version       INTEGER NOT NULL DEFAULT 1,
    UNIQUE (series_id, due_date)
);

CREATE TABLE admin_series (
    id          INTEGER PRIMARY KEY,
    template_id INTEGER NOT NULL,
    anchor_date TEXT NOT NULL,
    recurrence  TEXT NOT NULL,
    active      INTEGER NOT NULL DEFAULT 1,
    created_at  TEXT
);

CREATE TABLE admin_payment_events (
    id                  INTEGER PRIMARY KEY,
    payment_id          INTEGER NOT NULL,
    amount_cents        INTEGER NOT NULL DEFAULT 0,
    paid_at             TEXT NOT NULL,
    note                TEXT,
    bank_transaction_id INTEGER,
    request_id          TEXT,
    operator_id         INTEGER,
    created_at          TEXT
);

CREATE TABLE admin_payment_voids (
    event_id    INTEGER NOT NULL,
    request_id  TEXT,
    reason      TEXT,
    operator_id INTEGER,
    created_at  TEXT
);

CREATE TABLE treasury_accounts (
    id            INTEGER PRIMARY KEY,
    name          TEXT NOT NULL,
    purpose       TEXT NOT NULL,
    owner_id      INTEGER,
    opening_cents INTEGER NOT NULL DEFAULT 0,
    opening_date  TEXT NOT NULL,
    request_id    TEXT,
    created_at    TEXT
);

CREATE TABLE treasury_transactions (
    id             INTEGER PRIMARY KEY,
    account_id     INTEGER NOT NULL,
    booking_date   TEXT,
    value_date     TEXT,
    description    TEXT,
    amount_cents   INTEGER NOT NULL DEFAULT 0,
    bank_reference TEXT,
    fingerprint    TEXT,
    occurrence     INTEGER NOT NULL DEFAULT 1,
    import_id      TEXT,
    source_row     INTEGER,
    created_at     TEXT
);

-- id is a Guid ("N" format).
CREATE TABLE treasury_imports (
    id         TEXT NOT NULL PRIMARY KEY,
    account_id INTEGER NOT NULL,
    file_name  TEXT,
    sha256     TEXT,
    rows_json  TEXT NOT NULL DEFAULT '[]',
    status     TEXT NOT NULL DEFAULT 'anteprima',
    created_by INTEGER,
    created_at TEXT
);
