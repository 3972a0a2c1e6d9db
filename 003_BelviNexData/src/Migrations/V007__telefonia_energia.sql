-- V007 telecom offers and cases, follow-up reminders, commissions, energy cases, Vodafone
-- Business price documents.

CREATE TABLE telecom_offers (
    id                 INTEGER PRIMARY KEY,
    carrier            TEXT NOT NULL,
    name               TEXT NOT NULL,
    kind               TEXT,
    monthly_cents      INTEGER,
    activation_cents   INTEGER,
    commission_cents   INTEGER,
    commission_percent REAL,
    notes              TEXT,
    valid_from         TEXT,
    valid_to           TEXT,
    active             INTEGER NOT NULL DEFAULT 1,
    created_at         TEXT,
    updated_at         TEXT,
    version            INTEGER NOT NULL DEFAULT 1
);

-- old_sim_serial, origin_carrier, contract_end and callback_at are written by a separate UPDATE
-- after the insert.
CREATE TABLE telecom_cases (
    id                        INTEGER PRIMARY KEY,
    site_code                 TEXT NOT NULL,
    customer_id               INTEGER,
    sale_id                   INTEGER,
    kind                      TEXT,
    operation                 TEXT,
    carrier                   TEXT,
    offer_id                  INTEGER,
    offer_name                TEXT,
    phone_number              TEXT,
    sim_serial                TEXT,
    old_sim_serial            TEXT,
    origin_carrier            TEXT,
    device_product_id         INTEGER,
    device_serial_unit_id     INTEGER,
    installments              INTEGER,
    installment_cents         INTEGER,
    upfront_cents             INTEGER NOT NULL DEFAULT 0,
    payment_method            TEXT,
    commission_base_cents     INTEGER,
    commission_cents          INTEGER,
    operator_commission_cents INTEGER,
    operator_id               INTEGER,
    status                    TEXT NOT NULL DEFAULT 'bozza',
    external_ref              TEXT,
    notes                     TEXT,
    activated_at              TEXT,
    contract_end              TEXT,
    callback_at               TEXT,
    created_at                TEXT,
    updated_at                TEXT,
    version                   INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE telecom_followup_settings (
    case_id         INTEGER NOT NULL PRIMARY KEY,
    notice_days     INTEGER NOT NULL DEFAULT 30,
    contact_consent INTEGER,
    consent_note    TEXT
);

CREATE TABLE telecom_followup_events (
    id            INTEGER PRIMARY KEY,
    case_id       INTEGER NOT NULL,
    schedule_key  TEXT NOT NULL,
    kind          TEXT,
    target_date   TEXT,
    due_on        TEXT,
    outcome       TEXT,
    note          TEXT,
    next_check_on TEXT,
    operator_id   INTEGER,
    created_at    TEXT,
    request_id    TEXT,
    request_hash  TEXT
);

-- One ledger row per telecom case (INSERT OR IGNORE).
CREATE TABLE commission_ledger (
    case_id         INTEGER NOT NULL PRIMARY KEY,
    estimated_cents INTEGER,
    confirmed_cents INTEGER NOT NULL DEFAULT 0,
    paid_cents      INTEGER NOT NULL DEFAULT 0,
    reversed_cents  INTEGER NOT NULL DEFAULT 0,
    share_percent   REAL NOT NULL DEFAULT 0,
    rule_json       TEXT,
    updated_at      TEXT,
    version         INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE commission_events (
    id           INTEGER PRIMARY KEY,
    case_id      INTEGER NOT NULL,
    action       TEXT NOT NULL,
    amount_cents INTEGER NOT NULL DEFAULT 0,
    reference    TEXT,
    request_id   TEXT,
    operator_id  INTEGER,
    created_at   TEXT
);

CREATE TABLE energy_cases (
    id                     INTEGER PRIMARY KEY,
    site_code              TEXT NOT NULL,
    customer_id            INTEGER,
    kind                   TEXT,
    status                 TEXT NOT NULL DEFAULT 'bozza',
    pod                    TEXT,
    pdr                    TEXT,
    current_provider       TEXT,
    annual_kwh             REAL,
    annual_smc             REAL,
    bill_amount_cents      INTEGER,
    offer_provider         TEXT,
    offer_name             TEXT,
    offer_terms_json       TEXT,
    comparison_json        TEXT,
    estimated_saving_cents INTEGER,
    commission_cents       INTEGER,
    deadline               TEXT,
    operator_id            INTEGER,
    notes                  TEXT,
    created_at             TEXT,
    updated_at             TEXT,
    version                INTEGER NOT NULL DEFAULT 1
);

-- INSERT OR IGNORE dedupes on content_hash.
CREATE TABLE business_documents (
    id          INTEGER PRIMARY KEY,
    file_name   TEXT NOT NULL DEFAULT '',
    content_hash TEXT NOT NULL UNIQUE,
    pdf_bytes   BLOB,
    source_date TEXT,
    received_at TEXT,
    parsed_json TEXT,
    imported_by INTEGER,
    status      TEXT NOT NULL DEFAULT 'review',
    revision    INTEGER NOT NULL DEFAULT 1,
    review_note TEXT
);
