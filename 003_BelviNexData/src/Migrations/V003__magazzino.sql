-- V003 stock: levels per site, movements, serial/IMEI units, transports between sites.

-- One row per product and site (INSERT OR IGNORE / ON CONFLICT(product_id, site_code)).
CREATE TABLE stock_levels (
    product_id   INTEGER NOT NULL,
    site_code    TEXT NOT NULL,
    quantity     REAL NOT NULL DEFAULT 0,
    reserved     REAL NOT NULL DEFAULT 0,
    location     TEXT,
    min_quantity REAL,
    updated_at   TEXT,
    PRIMARY KEY (product_id, site_code)
);

CREATE TABLE stock_movements (
    id                    INTEGER PRIMARY KEY,
    product_id            INTEGER NOT NULL,
    site_code             TEXT NOT NULL,
    movement_type         TEXT NOT NULL,
    quantity_delta        REAL NOT NULL DEFAULT 0,
    unit_cost_cents       INTEGER,
    reason                TEXT,
    ref_type              TEXT,
    ref_id                INTEGER,
    counterpart_site_code TEXT,
    operator_id           INTEGER REFERENCES operators(id),
    terminal_id           INTEGER,
    source                TEXT,
    source_key            TEXT,
    created_at            TEXT NOT NULL
);

CREATE TABLE serial_units (
    id                  INTEGER PRIMARY KEY,
    product_id          INTEGER NOT NULL,
    serial              TEXT,
    imei                TEXT,
    site_code           TEXT,
    status              TEXT NOT NULL DEFAULT 'disponibile',
    purchase_ref        TEXT,
    purchase_cost_cents INTEGER,
    sale_line_id        INTEGER,
    notes               TEXT,
    created_at          TEXT,
    updated_at          TEXT,
    version             INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE transports (
    id                 INTEGER PRIMARY KEY,
    kind               TEXT NOT NULL,
    ref_id             INTEGER NOT NULL,
    from_site          TEXT NOT NULL,
    to_site            TEXT NOT NULL,
    quantity           REAL NOT NULL DEFAULT 1,
    serial_unit_id     INTEGER,
    status             TEXT NOT NULL DEFAULT 'in_transito',
    note               TEXT,
    created_by         INTEGER,
    request_id         TEXT,
    created_at         TEXT NOT NULL,
    received_by        INTEGER,
    received_at        TEXT,
    receipt_request_id TEXT,
    version            INTEGER NOT NULL DEFAULT 1
);
