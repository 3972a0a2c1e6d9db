-- V005 sales, payments, returns, cash desk, POS payments and settings, fiscal printer.

CREATE TABLE sales (
    id                 INTEGER PRIMARY KEY,
    numbering          TEXT NOT NULL,
    number             INTEGER NOT NULL,
    site_code          TEXT NOT NULL,
    operator_id        INTEGER REFERENCES operators(id),
    terminal_id        INTEGER,
    customer_id        INTEGER,
    document_type      TEXT NOT NULL DEFAULT 'vendita_banco',
    status             TEXT NOT NULL DEFAULT 'completata',
    business_date      TEXT NOT NULL,
    subtotal_cents     INTEGER NOT NULL DEFAULT 0,
    discount_cents     INTEGER NOT NULL DEFAULT 0,
    total_cents        INTEGER NOT NULL DEFAULT 0,
    vat_breakdown_json TEXT,
    fiscal_status      TEXT NOT NULL DEFAULT 'non_richiesto',
    fiscal_reference   TEXT,
    notes              TEXT,
    repair_id          INTEGER,
    idempotency_key    TEXT,
    source             TEXT,
    source_key         TEXT,
    cancelled_at       TEXT,
    cancelled_by       INTEGER REFERENCES operators(id),
    cancel_reason      TEXT,
    created_at         TEXT NOT NULL,
    updated_at         TEXT,
    version            INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE sale_lines (
    id                  INTEGER PRIMARY KEY,
    sale_id             INTEGER NOT NULL,
    line_no             INTEGER NOT NULL DEFAULT 0,
    kind                TEXT NOT NULL DEFAULT 'prodotto',
    product_id          INTEGER,
    serial_unit_id      INTEGER,
    description         TEXT NOT NULL,
    quantity            REAL NOT NULL DEFAULT 1,
    unit_price_cents    INTEGER NOT NULL DEFAULT 0,
    discount_cents      INTEGER NOT NULL DEFAULT 0,
    total_cents         INTEGER NOT NULL DEFAULT 0,
    vat_code            TEXT,
    vat_cents           INTEGER NOT NULL DEFAULT 0,
    cost_cents          INTEGER,
    cost_basis_snapshot TEXT,
    returned_quantity   REAL NOT NULL DEFAULT 0,
    source_key          TEXT
);

CREATE TABLE payments (
    id           INTEGER PRIMARY KEY,
    sale_id      INTEGER NOT NULL,
    method       TEXT NOT NULL,
    amount_cents INTEGER NOT NULL DEFAULT 0,
    reference    TEXT,
    created_at   TEXT
);

CREATE TABLE sale_returns (
    id            INTEGER PRIMARY KEY,
    sale_id       INTEGER NOT NULL,
    sale_line_id  INTEGER,
    quantity      REAL NOT NULL DEFAULT 0,
    amount_cents  INTEGER NOT NULL DEFAULT 0,
    restock       INTEGER NOT NULL DEFAULT 1,
    refund_method TEXT,
    reason        TEXT,
    operator_id   INTEGER,
    terminal_id   INTEGER,
    created_at    TEXT NOT NULL
);

-- Till entries outside sales (repair deposits and their refunds).
CREATE TABLE cash_entries (
    id            INTEGER PRIMARY KEY,
    site_code     TEXT NOT NULL,
    business_date TEXT NOT NULL,
    operator_id   INTEGER,
    repair_id     INTEGER,
    kind          TEXT NOT NULL,
    method        TEXT NOT NULL,
    amount_cents  INTEGER NOT NULL DEFAULT 0,
    reason        TEXT,
    request_id    TEXT,
    created_at    TEXT
);

-- One closure per site, business date and operator (NULL operator = whole site).
CREATE TABLE cash_closures (
    id                 INTEGER PRIMARY KEY,
    site_code          TEXT NOT NULL,
    business_date      TEXT NOT NULL,
    operator_id        INTEGER,
    status             TEXT NOT NULL DEFAULT 'aperta',
    opened_at          TEXT,
    closed_at          TEXT,
    sales_count        INTEGER NOT NULL DEFAULT 0,
    total_cents        INTEGER NOT NULL DEFAULT 0,
    cash_cents         INTEGER NOT NULL DEFAULT 0,
    card_cents         INTEGER NOT NULL DEFAULT 0,
    other_cents        INTEGER NOT NULL DEFAULT 0,
    returns_cents      INTEGER NOT NULL DEFAULT 0,
    cash_counted_cents INTEGER,
    difference_cents   INTEGER,
    notes              TEXT,
    created_at         TEXT,
    updated_at         TEXT,
    version            INTEGER NOT NULL DEFAULT 1
);

-- POS card payments (PosStore, PosStore.PosPaymentRow via SELECT *). id is the caller's request
-- id (PosPaymentDto.Id is a string); status new -> pending -> approved | declined | uncertain,
-- not_sent, abandoned; endpoint is the terminal "host:port"; SalesStore links sale_id once.
CREATE TABLE pos_payments (
    id              TEXT NOT NULL PRIMARY KEY,
    site_code       TEXT NOT NULL,
    operator_id     INTEGER,
    amount_cents    INTEGER,
    description     TEXT,
    fingerprint     TEXT,
    endpoint        TEXT,
    status          TEXT NOT NULL DEFAULT 'new',
    result_json     TEXT,
    sale_id         INTEGER,
    resolution_note TEXT,
    created_at      TEXT NOT NULL,
    updated_at      TEXT NOT NULL
);

-- POS terminal configuration per site (PosSettingsDto / PosSettingsRequest / Ecr17 PosEndpoint);
-- Verified is verified_at IS NOT NULL. locked_by/locked_at are for a persisted terminal lock
-- (PosStore currently keeps its lock in memory and leaves them NULL).
CREATE TABLE pos_settings (
    site_code        TEXT NOT NULL PRIMARY KEY,
    host             TEXT,
    port             INTEGER,
    terminal_id      TEXT,
    cash_register_id TEXT,
    lrc_mode         TEXT,
    enabled          INTEGER NOT NULL DEFAULT 0,
    verified_at      TEXT,
    locked_by        TEXT,
    locked_at        TEXT,
    updated_at       TEXT
);

CREATE TABLE fiscal_settings (
    site_code         TEXT NOT NULL PRIMARY KEY,
    enabled           INTEGER NOT NULL DEFAULT 0,
    mode              TEXT NOT NULL DEFAULT 'tcp',
    ecr_ip            TEXT,
    ecr_port          INTEGER NOT NULL DEFAULT 9100,
    base_path         TEXT,
    instance_no       INTEGER NOT NULL DEFAULT 1,
    cash_payment_code INTEGER NOT NULL DEFAULT 1,
    card_payment_code INTEGER NOT NULL DEFAULT 4,
    iva22_department  INTEGER NOT NULL DEFAULT 1,
    iva_ns_department INTEGER NOT NULL DEFAULT 4,
    timeout_ms        INTEGER NOT NULL DEFAULT 15000,
    updated_at        TEXT
);

CREATE TABLE fiscal_jobs (
    id              INTEGER PRIMARY KEY,
    sale_id         INTEGER NOT NULL,
    site_code       TEXT NOT NULL,
    mode            TEXT NOT NULL,
    status          TEXT NOT NULL DEFAULT 'queued',
    document_opened INTEGER NOT NULL DEFAULT 0,
    close_sent      INTEGER NOT NULL DEFAULT 0,
    close_confirmed INTEGER NOT NULL DEFAULT 0,
    receipt_number  TEXT,
    message         TEXT,
    printer_host    TEXT,
    file_name       TEXT,
    operator_id     INTEGER,
    created_at      TEXT,
    updated_at      TEXT
);

-- At most one dispatch per sale (ON CONFLICT(sale_id)).
CREATE TABLE fiscal_dispatches (
    sale_id      INTEGER NOT NULL PRIMARY KEY,
    terminal_id  INTEGER,
    operator_id  INTEGER,
    dispatch_key TEXT,
    status       TEXT NOT NULL,
    reference    TEXT,
    note         TEXT,
    created_at   TEXT,
    updated_at   TEXT
);

CREATE TABLE fiscal_daily_closures (
    id                   INTEGER PRIMARY KEY,
    site_code            TEXT NOT NULL,
    business_day         TEXT NOT NULL,
    mode                 TEXT NOT NULL,
    status               TEXT NOT NULL,
    cash_cents           INTEGER NOT NULL DEFAULT 0,
    card_cents           INTEGER NOT NULL DEFAULT 0,
    fiscal_cents         INTEGER NOT NULL DEFAULT 0,
    internal_cents       INTEGER NOT NULL DEFAULT 0,
    sale_count           INTEGER NOT NULL DEFAULT 0,
    fiscal_receipt_count INTEGER NOT NULL DEFAULT 0,
    ecr_ip               TEXT,
    z10_print_response   TEXT,
    z10_reset_response   TEXT,
    note                 TEXT,
    created_by           INTEGER,
    created_at           TEXT,
    completed_at         TEXT
);
