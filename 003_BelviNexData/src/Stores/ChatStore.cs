using System.Data;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>
/// Messaggistica interna. Ogni operatore entra da sé nel canale generale e in quello della propria
/// sede (l'amministratore in tutte le sedi); i canali privati hanno esattamente due membri. Si vede
/// un canale solo da membro, e un canale di sede solo dalla propria sede, come in AttachmentAccess.
/// </summary>
public sealed class ChatStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier)
{
    // Channels visible to @op: membership, plus the caller's site for site channels unless admin.
    private const string Visible = "FROM chat_channels ch JOIN chat_members m ON m.channel_id = ch.id AND m.operator_id = @op WHERE (ch.kind <> 'sede' OR ch.site_code = @site OR @admin = 1)";

    // Unread are messages of others after the operator's last read one. A private channel is
    // named after the other member.
    private const string ChannelColumns = """
        SELECT ch.id, ch.kind,
        CASE WHEN ch.kind = 'privato' THEN COALESCE((SELECT o.display_name FROM chat_members m2 JOIN operators o ON o.id = m2.operator_id WHERE m2.channel_id = ch.id AND m2.operator_id <> @op), ch.name) ELSE ch.name END name,
        ch.site_code,
        (SELECT COUNT(*) FROM chat_messages x WHERE x.channel_id = ch.id AND COALESCE(x.operator_id, 0) <> @op AND x.id > COALESCE((SELECT r.last_read_message_id FROM chat_reads r WHERE r.channel_id = ch.id AND r.operator_id = @op), 0)) unread_count,
        (SELECT MAX(x.created_at) FROM chat_messages x WHERE x.channel_id = ch.id) last_message_at
        """;

    public IReadOnlyList<ChatChannelDto> Channels(Principal p)
    {
        p.Require(Permission.ChatUse);
        return db.InTransaction((c, t) =>
        {
            Join(c, t, p);
            return c.Query<ChannelRow>(ChannelColumns + " " + Visible + " ORDER BY CASE ch.kind WHEN 'generale' THEN 0 WHEN 'sede' THEN 1 ELSE 2 END, ch.name, ch.id", Args(p), t)
                .Select(ToDto).ToList();
        });
    }

    /// <summary>Opens, or reuses, the private channel between the caller and another active operator.</summary>
    public ChatChannelDto Direct(long operatorId, Principal p)
    {
        p.Require(Permission.ChatUse);
        if (operatorId == p.OperatorId) throw new ValidationException("Non puoi aprire una conversazione con te stesso.");
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            var other = c.ExecuteScalar<string?>("SELECT display_name FROM operators WHERE id = @operatorId AND active = 1", new { operatorId }, t)
                ?? throw new NotFoundException("Operatore non trovato.");
            var id = c.ExecuteScalar<long?>("""
                SELECT ch.id FROM chat_channels ch WHERE ch.kind = 'privato'
                AND EXISTS (SELECT 1 FROM chat_members m WHERE m.channel_id = ch.id AND m.operator_id = @me)
                AND EXISTS (SELECT 1 FROM chat_members m WHERE m.channel_id = ch.id AND m.operator_id = @operatorId)
                AND (SELECT COUNT(*) FROM chat_members m WHERE m.channel_id = ch.id) = 2 ORDER BY ch.id LIMIT 1
                """, new { me = p.OperatorId, operatorId }, t);
            if (id is null)
            {
                id = c.ExecuteScalar<long>("INSERT INTO chat_channels(kind, name, site_code, created_at) VALUES ('privato', @name, NULL, @now); SELECT last_insert_rowid();",
                    new { name = p.DisplayName + " · " + other, now }, t);
                c.Execute("INSERT INTO chat_members(channel_id, operator_id) VALUES (@id, @me), (@id, @operatorId)", new { id, me = p.OperatorId, operatorId }, t);
            }
            var args = Args(p);
            args.Add("id", id);
            return ToDto(c.QuerySingle<ChannelRow>(ChannelColumns + " " + Visible + " AND ch.id = @id", args, t));
        });
    }

    /// <summary>
    /// Messages after the given id, oldest first. With after 0 the newest ones are returned, so the
    /// first page shows the end of the conversation. The limit is kept between 1 and 500.
    /// </summary>
    public IReadOnlyList<ChatMessageDto> Messages(long id, long after, int limit, Principal p) => db.InTransaction((c, t) =>
    {
        Access(c, t, id, p);
        return c.Query<MessageRow>("""
            SELECT * FROM (SELECT x.id, x.channel_id, x.operator_id, COALESCE(o.display_name, '') sender_name, x.body, x.attachment_id, a.file_name attachment_name, x.created_at
            FROM chat_messages x LEFT JOIN operators o ON o.id = x.operator_id LEFT JOIN attachments a ON a.id = x.attachment_id
            WHERE x.channel_id = @id AND x.id > @after ORDER BY CASE WHEN @after = 0 THEN -x.id ELSE x.id END LIMIT @limit) ORDER BY id
            """, new { id, after, limit = Math.Clamp(limit, 1, 500) }, t).Select(ToDto).ToList();
    });

    /// <summary>
    /// A body or an attachment is required; the attachment must have been uploaded to this channel.
    /// A repeated RequestId from the same operator returns the message already stored.
    /// </summary>
    public ChatMessageDto Send(long id, ChatSendRequest r, Principal p, Actor actor)
    {
        var body = PortalText.Clean(r.Body, 4000);
        if (body.Length == 0 && r.AttachmentId is null) throw new ValidationException("Scrivi un messaggio o allega un file.");
        var requestId = StoreHelpers.Clean(r.RequestId);
        if (requestId?.Length > 120) throw new ValidationException("Identificativo richiesta troppo lungo.");
        var now = Iso.Now(clock);
        var (messageId, change) = db.InTransaction((c, t) =>
        {
            Access(c, t, id, p);
            if (requestId is not null && c.ExecuteScalar<long?>("SELECT id FROM chat_messages WHERE request_id = @requestId AND operator_id = @op AND channel_id = @id",
                    new { requestId, op = p.OperatorId, id }, t) is { } existing)
                return (existing, (ChangeEvent?)null);
            if (r.AttachmentId is { } attachmentId && c.ExecuteScalar<long>("SELECT COUNT(*) FROM attachments WHERE id = @attachmentId AND ref_type = 'chat' AND ref_id = @id", new { attachmentId, id }, t) == 0)
                throw new ValidationException("Allegato non valido per questa conversazione.");
            var newId = c.ExecuteScalar<long>("INSERT INTO chat_messages(channel_id, operator_id, body, attachment_id, request_id, created_at) VALUES (@id, @op, @body, @attachmentId, @requestId, @now); SELECT last_insert_rowid();",
                new { id, op = p.OperatorId, body, attachmentId = r.AttachmentId, requestId, now }, t);
            // The sender has read his own message.
            MarkRead(c, t, id, newId, p.OperatorId);
            StoreHelpers.Audit(c, t, actor, now, "send", "chat_message", newId, null, new { channelId = id, r.AttachmentId });
            var site = c.ExecuteScalar<string?>("SELECT site_code FROM chat_channels WHERE id = @id", new { id }, t);
            return (newId, (ChangeEvent?)StoreHelpers.Change(c, t, now, "chat", id, "message", site));
        });
        if (change is not null) notifier.Publish(change);
        return db.Read(c => ToDto(c.QuerySingle<MessageRow>("""
            SELECT x.id, x.channel_id, x.operator_id, COALESCE(o.display_name, '') sender_name, x.body, x.attachment_id, a.file_name attachment_name, x.created_at
            FROM chat_messages x LEFT JOIN operators o ON o.id = x.operator_id LEFT JOIN attachments a ON a.id = x.attachment_id WHERE x.id = @messageId
            """, new { messageId })));
    }

    /// <summary>The read mark only moves forward and never past the channel's last message.</summary>
    public void MarkRead(long id, long messageId, Principal p) => db.InTransaction((c, t) =>
    {
        Access(c, t, id, p);
        MarkRead(c, t, id, messageId, p.OperatorId);
    });

    /// <summary>Unread messages over every visible channel; 0 for an operator without chat.</summary>
    public int UnreadCount(Principal p)
    {
        if (!p.Has(Permission.ChatUse)) return 0;
        return db.Read(c => c.ExecuteScalar<int>("SELECT COALESCE(SUM(unread_count), 0) FROM (" + ChannelColumns + " " + Visible + ")", Args(p)));
    }

    private static void MarkRead(IDbConnection c, IDbTransaction t, long id, long messageId, long operatorId) =>
        c.Execute("""
            INSERT INTO chat_reads(channel_id, operator_id, last_read_message_id)
            VALUES (@id, @operatorId, MIN(@messageId, (SELECT COALESCE(MAX(id), 0) FROM chat_messages WHERE channel_id = @id)))
            ON CONFLICT(channel_id, operator_id) DO UPDATE SET last_read_message_id = MAX(last_read_message_id, excluded.last_read_message_id)
            """, new { id, operatorId, messageId }, t);

    /// <summary>Adds the caller to the general channel and to his site's channel, or every site's when admin.</summary>
    private static void Join(IDbConnection c, IDbTransaction t, Principal p) =>
        c.Execute("INSERT OR IGNORE INTO chat_members(channel_id, operator_id) SELECT id, @op FROM chat_channels WHERE kind = 'generale' OR (kind = 'sede' AND (site_code = @site OR @admin = 1))",
            Args(p), t);

    private static void Access(IDbConnection c, IDbTransaction t, long id, Principal p)
    {
        p.Require(Permission.ChatUse);
        Join(c, t, p);
        AttachmentAccess.Require(c, "chat", id, p, t);
    }

    private static DynamicParameters Args(Principal p)
    {
        var args = new DynamicParameters();
        args.Add("op", p.OperatorId);
        args.Add("site", p.SiteCode);
        args.Add("admin", p.IsAdmin ? 1 : 0);
        return args;
    }

    private static ChatChannelDto ToDto(ChannelRow r) => new(r.Id, r.Kind, r.Name, r.SiteCode, (int)r.UnreadCount, r.LastMessageAt);

    private static ChatMessageDto ToDto(MessageRow r) => new(r.Id, r.ChannelId, r.OperatorId ?? 0, r.SenderName, r.Body, r.AttachmentId, r.AttachmentName, r.CreatedAt);

    private sealed class ChannelRow { public long Id { get; set; } public string Kind { get; set; } = ""; public string Name { get; set; } = ""; public string? SiteCode { get; set; } public long UnreadCount { get; set; } public string? LastMessageAt { get; set; } }

    private sealed class MessageRow { public long Id { get; set; } public long ChannelId { get; set; } public long? OperatorId { get; set; } public string SenderName { get; set; } = ""; public string Body { get; set; } = ""; public long? AttachmentId { get; set; } public string? AttachmentName { get; set; } public string CreatedAt { get; set; } = ""; }
}
