-- V014 internal chat (owner: ChatStore). Seeder creates the 'generale' channel and one 'sede'
-- channel per site; kinds are generale | sede | privato (Core.Domain.ChatChannel).

CREATE TABLE chat_channels (
    id         INTEGER PRIMARY KEY,
    kind       TEXT NOT NULL DEFAULT 'generale',
    name       TEXT NOT NULL,
    site_code  TEXT,
    created_at TEXT NOT NULL
);

CREATE TABLE chat_members (
    channel_id  INTEGER NOT NULL,
    operator_id INTEGER NOT NULL,
    PRIMARY KEY (channel_id, operator_id)
);

-- Fields of ChatMessageDto: operator_id is the sender, attachment_id an optional attachments row
-- (ref_type 'chat'); request_id lets a repeated send be recognised (ChatSendRequest.RequestId).
CREATE TABLE chat_messages (
    id            INTEGER PRIMARY KEY,
    channel_id    INTEGER NOT NULL,
    operator_id   INTEGER,
    body          TEXT NOT NULL,
    attachment_id INTEGER,
    request_id    TEXT,
    created_at    TEXT NOT NULL
);

-- Last message read by each operator in each channel (unread counts).
CREATE TABLE chat_reads (
    channel_id           INTEGER,
    operator_id          INTEGER,
    last_read_message_id INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (channel_id, operator_id)
);
