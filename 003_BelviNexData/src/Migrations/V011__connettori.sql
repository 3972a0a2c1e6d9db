-- V011 connectors. Version 11 is fixed by the Migrator, which renumbers the old
-- V010__connettori record to V011__connettori (version 10 stays unused: a script with that number
-- would run again on databases of the earlier branch), and moves an old connector_agents table
-- that has site_code aside as legacy_connector_agents: the current connector_agents table
-- therefore must never get a site_code column.
--
-- Native connector protocol (ConnectorStore): agents, portal lookups, guided activations.

CREATE TABLE connector_agents (
    agent_id          TEXT NOT NULL PRIMARY KEY,
    device_name       TEXT NOT NULL,
    store             TEXT NOT NULL,
    kind              TEXT NOT NULL,
    key_hash          TEXT NOT NULL,
    allow_activations INTEGER NOT NULL DEFAULT 0,
    active            INTEGER NOT NULL DEFAULT 1,
    last_seen         TEXT,
    version           TEXT,
    access_state      TEXT,
    created_at        TEXT,
    created_by        INTEGER
);

CREATE TABLE connector_lookups (
    id           INTEGER PRIMARY KEY,
    store        TEXT NOT NULL,
    portal       TEXT NOT NULL,
    query_type   TEXT NOT NULL,
    query_value  TEXT NOT NULL,
    scan_mode    TEXT NOT NULL,
    request_id   TEXT,
    request_hash TEXT,
    requested_by INTEGER,
    status       TEXT NOT NULL DEFAULT 'queued',
    claimed_by   TEXT,
    lease_until  TEXT,
    percent      INTEGER NOT NULL DEFAULT 0,
    stage        TEXT,
    message      TEXT,
    result_json  TEXT,
    result_hash  TEXT,
    created_at   TEXT,
    updated_at   TEXT
);

CREATE TABLE connector_activations (
    id                   INTEGER PRIMARY KEY,
    store                TEXT NOT NULL,
    lookup_id            INTEGER NOT NULL,
    request_id           TEXT,
    request_hash         TEXT,
    requested_by         INTEGER,
    offer_api_id         TEXT,
    offer_name           TEXT,
    query_type           TEXT,
    query_value          TEXT,
    iccid                TEXT,
    contact_phone        TEXT,
    contact_email        TEXT,
    privacy_json         TEXT NOT NULL DEFAULT '{}',
    mode                 TEXT,
    status               TEXT NOT NULL DEFAULT 'queued',
    stage                TEXT NOT NULL DEFAULT 'QUEUED',
    percent              INTEGER NOT NULL DEFAULT 0,
    message              TEXT,
    claimed_by           TEXT,
    lease_until          TEXT,
    context_json         TEXT NOT NULL DEFAULT '{}',
    completed_steps_json TEXT NOT NULL DEFAULT '[]',
    inflight_step        TEXT,
    external_ref         TEXT,
    version              INTEGER NOT NULL DEFAULT 1,
    created_at           TEXT,
    updated_at           TEXT
);

-- Read column by column into the positional record ConnectorEventDto.
CREATE TABLE connector_activation_events (
    id                   INTEGER PRIMARY KEY,
    job_id               INTEGER NOT NULL,
    at                   TEXT NOT NULL,
    agent_id             TEXT,
    operator_id          INTEGER,
    status               TEXT,
    stage                TEXT,
    inflight_step        TEXT,
    completed_steps_json TEXT,
    reason               TEXT,
    external_ref         TEXT,
    request_id           TEXT
);

CREATE TABLE connector_standard_offers (
    store        TEXT NOT NULL,
    offer_api_id TEXT NOT NULL,
    enabled      INTEGER NOT NULL DEFAULT 1,
    updated_at   TEXT,
    updated_by   INTEGER,
    PRIMARY KEY (store, offer_api_id)
);

-- Legacy browser connector and carrier portals (LegacyConnectorStore; RechargeStore reads the
-- agents). On databases of the earlier branch legacy_connector_agents is the renamed old
-- connector_agents and these tables may already exist, hence IF NOT EXISTS.
CREATE TABLE IF NOT EXISTS legacy_connector_agents (
    agent_id    TEXT NOT NULL PRIMARY KEY,
    device_name TEXT,
    site_code   TEXT,
    version     TEXT,
    browser     TEXT,
    last_seen   TEXT,
    created_at  TEXT,
    updated_at  TEXT
);

CREATE TABLE IF NOT EXISTS connector_portal_connections (
    id              INTEGER PRIMARY KEY,
    agent_id        TEXT NOT NULL,
    portal          TEXT NOT NULL,
    page_origin     TEXT,
    page_path       TEXT,
    page_title      TEXT,
    access_state    TEXT,
    last_seen       TEXT,
    last_mapping_at TEXT,
    created_at      TEXT,
    updated_at      TEXT,
    UNIQUE (agent_id, portal)
);

CREATE TABLE IF NOT EXISTS connector_portal_mappings (
    id              INTEGER PRIMARY KEY,
    agent_id        TEXT NOT NULL,
    portal          TEXT NOT NULL,
    page_origin     TEXT,
    page_path       TEXT,
    page_title      TEXT,
    access_state    TEXT,
    controls_json   TEXT,
    snapshot_sha256 TEXT,
    created_at      TEXT
);

CREATE TABLE IF NOT EXISTS portal_customers (
    id                INTEGER PRIMARY KEY,
    portal            TEXT NOT NULL,
    site_code         TEXT NOT NULL,
    external_key      TEXT NOT NULL,
    external_ref      TEXT,
    full_name         TEXT,
    first_name        TEXT,
    last_name         TEXT,
    tax_code          TEXT,
    phone             TEXT,
    email             TEXT,
    address           TEXT,
    city              TEXT,
    postal_code       TEXT,
    province          TEXT,
    birth_date        TEXT,
    sim_serial        TEXT,
    imei              TEXT,
    source_path       TEXT,
    captured_by_agent TEXT,
    customer_id       INTEGER,
    created_at        TEXT,
    updated_at        TEXT,
    UNIQUE (portal, site_code, external_key)
);

CREATE TABLE IF NOT EXISTS portal_lookup_jobs (
    id               INTEGER PRIMARY KEY,
    site_code        TEXT NOT NULL,
    portal           TEXT NOT NULL,
    query_type       TEXT NOT NULL,
    query_value      TEXT NOT NULL,
    scan_mode        TEXT,
    requested_by     INTEGER,
    status           TEXT NOT NULL DEFAULT 'queued',
    result_json      TEXT,
    error            TEXT,
    claimed_by_agent TEXT,
    claimed_at       TEXT,
    created_at       TEXT,
    updated_at       TEXT
);

CREATE TABLE IF NOT EXISTS portal_live_offers (
    id            INTEGER PRIMARY KEY,
    lookup_job_id INTEGER NOT NULL,
    site_code     TEXT NOT NULL,
    portal        TEXT NOT NULL,
    api_id        TEXT,
    category      TEXT,
    title         TEXT,
    details       TEXT,
    price_text    TEXT,
    product_url   TEXT,
    created_at    TEXT
);

CREATE TABLE IF NOT EXISTS portal_activation_jobs (
    id                   INTEGER PRIMARY KEY,
    site_code            TEXT NOT NULL,
    portal               TEXT NOT NULL,
    lookup_job_id        INTEGER,
    live_offer_id        INTEGER,
    telecom_case_id      INTEGER,
    query_type           TEXT,
    query_value          TEXT,
    offer_api_id         TEXT,
    offer_name           TEXT,
    payment_type         TEXT,
    iccid                TEXT,
    contact_phone        TEXT,
    contact_email        TEXT,
    privacy_commercial   INTEGER NOT NULL DEFAULT 0,
    privacy_profiling    INTEGER NOT NULL DEFAULT 0,
    privacy_location     INTEGER NOT NULL DEFAULT 0,
    status               TEXT NOT NULL DEFAULT 'queued',
    stage                TEXT NOT NULL DEFAULT 'QUEUED',
    percent              INTEGER NOT NULL DEFAULT 0,
    message              TEXT,
    context_json         TEXT NOT NULL DEFAULT '{}',
    completed_steps_json TEXT NOT NULL DEFAULT '[]',
    inflight_step        TEXT,
    requested_action     TEXT,
    checkout_url         TEXT,
    error                TEXT,
    claimed_by_agent     TEXT,
    claimed_at           TEXT,
    approval_sent_at     TEXT,
    contract_sent_at     TEXT,
    requested_by         INTEGER,
    created_at           TEXT,
    updated_at           TEXT
);
