-- V002 catalog and pricing: VAT codes, categories, price lists, products, barcodes, markup rules,
-- price batches.

CREATE TABLE vat_codes (
    code           TEXT NOT NULL PRIMARY KEY,
    rate           REAL NOT NULL DEFAULT 0,
    kind           TEXT NOT NULL DEFAULT 'imponibile',
    description    TEXT,
    ecr_department INTEGER,
    active         INTEGER NOT NULL DEFAULT 1
);

-- One level of subcategories (parent_id of a root is NULL).
CREATE TABLE categories (
    id        INTEGER PRIMARY KEY,
    name      TEXT NOT NULL,
    parent_id INTEGER,
    kind      TEXT NOT NULL DEFAULT 'vendita'
);

CREATE TABLE price_lists (
    id         INTEGER PRIMARY KEY,
    code       TEXT NOT NULL UNIQUE,
    name       TEXT NOT NULL,
    is_default INTEGER NOT NULL DEFAULT 0,
    visible    INTEGER NOT NULL DEFAULT 1
);

-- avg_cost_cents and image_path are read only through the Product class (SELECT *).
CREATE TABLE products (
    id                       INTEGER PRIMARY KEY,
    code                     TEXT NOT NULL,
    barcode                  TEXT,
    description              TEXT NOT NULL,
    kind                     TEXT NOT NULL DEFAULT 'vendita',
    category_id              INTEGER,
    subcategory_id           INTEGER,
    brand                    TEXT,
    model                    TEXT,
    color                    TEXT,
    unit                     TEXT,
    vat_code                 TEXT,
    cost_cents               INTEGER,
    cost_basis               TEXT NOT NULL DEFAULT 'unknown',
    last_purchase_cost_cents INTEGER,
    avg_cost_cents           INTEGER,
    net_price_cents          INTEGER,
    price_cents              INTEGER NOT NULL DEFAULT 0,
    supplier_id              INTEGER,
    supplier_code            TEXT,
    serial_tracked           INTEGER NOT NULL DEFAULT 0,
    manage_stock             INTEGER NOT NULL DEFAULT 1,
    reorder_level            REAL,
    notes                    TEXT,
    image_path               TEXT,
    publish_web              INTEGER NOT NULL DEFAULT 0,
    active                   INTEGER NOT NULL DEFAULT 1,
    source                   TEXT,
    source_key               TEXT,
    created_at               TEXT,
    updated_at               TEXT,
    version                  INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE product_barcodes (
    product_id INTEGER NOT NULL,
    barcode    TEXT NOT NULL,
    quantity   REAL NOT NULL DEFAULT 1
);

-- Danea import: INSERT OR IGNORE keeps one price per product and list.
CREATE TABLE product_prices (
    product_id    INTEGER NOT NULL,
    price_list_id INTEGER NOT NULL,
    net_cents     INTEGER,
    gross_cents   INTEGER,
    PRIMARY KEY (product_id, price_list_id)
);

CREATE TABLE markup_rules (
    id                  INTEGER PRIMARY KEY,
    name                TEXT NOT NULL,
    scope               TEXT NOT NULL DEFAULT 'globale',
    scope_value         TEXT,
    kind                TEXT NOT NULL DEFAULT 'percentuale',
    value               REAL NOT NULL DEFAULT 0,
    rounding_mode       TEXT NOT NULL DEFAULT 'nearest',
    rounding_step_cents INTEGER NOT NULL DEFAULT 0,
    priority            INTEGER NOT NULL DEFAULT 0,
    active              INTEGER NOT NULL DEFAULT 1,
    created_at          TEXT,
    updated_at          TEXT
);

CREATE TABLE price_batches (
    id             INTEGER PRIMARY KEY,
    request_id     TEXT,
    request_hash   TEXT,
    state          TEXT NOT NULL DEFAULT 'draft',
    basis          TEXT,
    increase_cents INTEGER NOT NULL DEFAULT 0,
    note           TEXT,
    query          TEXT,
    kind           TEXT,
    category_id    INTEGER,
    products       INTEGER NOT NULL DEFAULT 0,
    operator_id    INTEGER,
    created_at     TEXT,
    applied_at     TEXT,
    version        INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE price_batch_lines (
    batch_id        INTEGER NOT NULL,
    product_id      INTEGER NOT NULL,
    code            TEXT,
    description     TEXT,
    brand           TEXT,
    vat_code        TEXT,
    vat_rate        REAL,
    old_gross_cents INTEGER,
    new_gross_cents INTEGER,
    new_net_cents   INTEGER,
    product_version INTEGER
);
