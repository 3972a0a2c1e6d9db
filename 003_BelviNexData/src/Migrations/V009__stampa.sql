-- V009 print queue: jobs executed by terminal printers, their event history, printer choice per
-- terminal and document kind.

CREATE TABLE print_jobs (
    id               INTEGER PRIMARY KEY,
    site_code        TEXT NOT NULL,
    terminal_id      INTEGER,
    kind             TEXT NOT NULL,
    payload_json     TEXT DEFAULT '{}',
    copies           INTEGER NOT NULL DEFAULT 1,
    status           TEXT NOT NULL DEFAULT 'in_coda',
    printer_name     TEXT,
    error_message    TEXT,
    attempts         INTEGER NOT NULL DEFAULT 0,
    created_by       INTEGER,
    claim_token      TEXT,
    lease_expires_at TEXT,
    created_at       TEXT,
    updated_at       TEXT,
    version          INTEGER NOT NULL DEFAULT 1
);

-- Read column by column into the positional record PrintJobEventDto.
CREATE TABLE print_job_events (
    id          INTEGER PRIMARY KEY,
    job_id      INTEGER NOT NULL,
    at          TEXT NOT NULL,
    operator_id INTEGER,
    terminal_id INTEGER,
    action      TEXT NOT NULL,
    status      TEXT,
    reason      TEXT
);

CREATE TABLE printer_preferences (
    terminal_id   INTEGER NOT NULL,
    document_kind TEXT NOT NULL,
    printer_name  TEXT,
    paper         TEXT,
    options_json  TEXT,
    PRIMARY KEY (terminal_id, document_kind)
);
