-- V004 customers, suppliers, supplier price lists (PDF intake), supplier mailbox, spare-part
-- quotes.

CREATE TABLE customers (
    id                INTEGER PRIMARY KEY,
    kind              TEXT NOT NULL DEFAULT 'privato',
    name              TEXT NOT NULL,
    first_name        TEXT,
    last_name         TEXT,
    company_name      TEXT,
    tax_code          TEXT,
    vat_number        TEXT,
    sdi_code          TEXT,
    pec               TEXT,
    phone             TEXT,
    phone2            TEXT,
    email             TEXT,
    address           TEXT,
    zip               TEXT,
    city              TEXT,
    province          TEXT,
    country           TEXT,
    notes             TEXT,
    consent_marketing INTEGER NOT NULL DEFAULT 0,
    is_supplier       INTEGER NOT NULL DEFAULT 0,
    active            INTEGER NOT NULL DEFAULT 1,
    legacy_code       TEXT,
    source            TEXT,
    source_key        TEXT,
    created_at        TEXT,
    updated_at        TEXT,
    version           INTEGER NOT NULL DEFAULT 1
);

-- legacy_code is read only through the Supplier class (SELECT *).
CREATE TABLE suppliers (
    id               INTEGER PRIMARY KEY,
    name             TEXT NOT NULL,
    vat_number       TEXT,
    tax_code         TEXT,
    phone            TEXT,
    email            TEXT,
    website          TEXT,
    address          TEXT,
    zip              TEXT,
    city             TEXT,
    province         TEXT,
    country          TEXT,
    payment_terms    TEXT,
    whatsapp_channel TEXT,
    notes            TEXT,
    active           INTEGER NOT NULL DEFAULT 1,
    legacy_code      TEXT,
    source           TEXT,
    created_at       TEXT,
    updated_at       TEXT,
    version          INTEGER NOT NULL DEFAULT 1
);

-- Rows with original_bytes are PDF intakes (SupplierCatalogStore); rows without it are the
-- catalogue SiteSyncStore publishes.
CREATE TABLE supplier_price_lists (
    id             INTEGER PRIMARY KEY,
    file_name      TEXT NOT NULL DEFAULT '',
    sha256         TEXT,
    received_at    TEXT,
    source         TEXT,
    status         TEXT NOT NULL DEFAULT 'ricevuto',
    items_count    INTEGER NOT NULL DEFAULT 0,
    supplier_name  TEXT,
    source_date    TEXT,
    profile        TEXT,
    original_bytes BLOB,
    warnings_json  TEXT,
    revision       INTEGER NOT NULL DEFAULT 1,
    created_at     TEXT
);

CREATE TABLE supplier_price_items (
    id                    INTEGER PRIMARY KEY,
    price_list_id         INTEGER NOT NULL,
    description           TEXT,
    brand                 TEXT,
    cost_cents            INTEGER,
    vat_basis             TEXT,
    availability          TEXT,
    suggested_price_cents INTEGER,
    public_vat_included   INTEGER NOT NULL DEFAULT 0,
    needs_review          INTEGER NOT NULL DEFAULT 1,
    enabled               INTEGER NOT NULL DEFAULT 1,
    raw_line              TEXT,
    source_page           INTEGER
);

-- Singleton row id 1: only read and updated by SupplierMailStore, so it is created here.
CREATE TABLE supplier_mail_settings (
    id                INTEGER PRIMARY KEY,
    address           TEXT NOT NULL DEFAULT '',
    folder            TEXT NOT NULL DEFAULT '',
    enabled           INTEGER NOT NULL DEFAULT 0,
    credential_cipher BLOB,
    credential_nonce  BLOB,
    revision          INTEGER NOT NULL DEFAULT 0,
    last_check        TEXT,
    last_result       TEXT
);
INSERT INTO supplier_mail_settings(id) VALUES (1);

-- INSERT OR IGNORE keeps the first receipt of a message.
CREATE TABLE supplier_mail_receipts (
    message_key   TEXT NOT NULL PRIMARY KEY,
    received_at   TEXT,
    imports_count INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE supplier_quote_jobs (
    id               INTEGER PRIMARY KEY,
    repair_part_id   INTEGER NOT NULL,
    query            TEXT NOT NULL,
    status           TEXT NOT NULL DEFAULT 'queued',
    suppliers_json   TEXT NOT NULL DEFAULT '{}',
    error            TEXT,
    claimed_by_agent TEXT,
    claimed_at       TEXT,
    requested_by     INTEGER,
    created_at       TEXT,
    updated_at       TEXT
);

CREATE TABLE supplier_quotes (
    id               INTEGER PRIMARY KEY,
    repair_part_id   INTEGER NOT NULL,
    supplier         TEXT NOT NULL,
    description      TEXT NOT NULL,
    product_code     TEXT,
    quality          TEXT,
    availability     TEXT,
    unit_price_cents INTEGER NOT NULL DEFAULT 0,
    shipping_cents   INTEGER NOT NULL DEFAULT 0,
    product_url      TEXT,
    source           TEXT NOT NULL,
    captured_by      INTEGER,
    created_at       TEXT
);
