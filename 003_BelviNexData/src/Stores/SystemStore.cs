/*
 * Keeps the system-level data of a SQLite database through Dapper: diagnostic events, the audit
 * log, the change feed, settings, attachments, import runs, status counts and backups. Reads and
 * single statements go through db.Read, while writes that must be audited go through
 * db.InTransaction, so the row change, its audit entry and its change-feed entry commit or roll
 * back together. Stored times and purge cutoffs both come from the injected IClock through Iso.
 * List methods clamp the caller's limit and map rows to DTOs.
 */
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using System.Data;
using System.IO.Compression;
using System.Text.Json;

namespace BelviNex.Data.Stores;
public sealed class SystemStore
{
    private readonly SqliteDatabase db; private readonly IClock clock;
    public SystemStore(SqliteDatabase db, IClock clock) { this.db = db; this.clock = clock; }
    /// <summary>
    /// Writes one diagnostic event, cutting the message to its first 2000 characters and
    /// serializing details to JSON. Any exception is swallowed, so a failed log write never reaches
    /// the caller.
    /// </summary>
    public void Log(string level, string area, string code, string message, long? terminalId = null, long? operatorId = null, object? details = null)
    {
        try
        {
            db.Read(c => c.Execute("INSERT INTO diagnostic_events(at, level, area, code, message, terminal_id, operator_id, details_json) VALUES (@at, @level, @area, @code, @message, @terminalId, @operatorId, @details)",
                new { at = Iso.Now(clock), level, area, code, message = message.Length > 2000 ? message[..2000] : message, terminalId, operatorId, details = details == null ? null : Json.Serialize(details) }));
        }
        catch { }
    }
    /// <summary>
    /// Newest first by id, with the limit clamped to 1..1000. A null minLevel returns every level,
    /// and 'error' and 'fatal' always pass. 'info' passes everything, and 'warn' also lets 'warn'
    /// rows through. Any other value, such as 'error', leaves only error and fatal rows. For
    /// example, minLevel 'warn' drops an 'info' row.
    /// </summary>
    public IReadOnlyList<DiagnosticEventDto> RecentEvents(int limit, string? minLevel = null) => db.Read(c => c.Query<DiagnosticEvent>("SELECT * FROM diagnostic_events WHERE (@minLevel IS NULL OR level IN ('error','fatal') OR @minLevel = 'info' OR (@minLevel = 'warn' AND level = 'warn')) ORDER BY id DESC LIMIT @limit", new { limit = Math.Clamp(limit, 1, 1000), minLevel })
        .Select(e => new DiagnosticEventDto(e.Id, e.At, e.Level, e.Area, e.Code, e.Message, e.TerminalId, e.OperatorId)).ToList());
    /// <summary>
    /// The cutoff is now minus keepDays, and the method returns the number of rows deleted. With
    /// keepDays 0, everything older than the current instant goes.
    /// </summary>
    public int PurgeDiagnostics(int keepDays) => db.Read(c => c.Execute("DELETE FROM diagnostic_events WHERE at < @cutoff", new { cutoff = Iso.Format(clock.UtcNow.AddDays(-keepDays)) }));
    /// <summary>
    /// Extends AuditEntry with the joined operator's display name.
    /// </summary>
    private sealed class AuditRow : AuditEntry { public string? OperatorName { get; set; } }
    /// <summary>
    /// Rows about admin_payment or treasury_account survive only if the referenced row exists and
    /// is unowned or owned by the viewer. The match compares entity_id with the id cast to text.
    /// Every other entity passes. A null filter is ignored, from and to are inclusive, and the
    /// limit is clamped to 1..2000. The LEFT JOIN keeps entries whose operator row is gone, with a
    /// null name.
    /// </summary>
    public IReadOnlyList<AuditEntryDto> Audit(string? entity, string? entityId, long? operatorId, string? from, string? to, int limit, Principal principal) => db.Read(c => c.Query<AuditRow>(@"SELECT a.*, o.display_name AS operator_name FROM audit_log a LEFT JOIN operators o ON o.id = a.operator_id
        WHERE (a.entity<>'admin_payment' OR EXISTS(SELECT 1 FROM admin_payments p WHERE CAST(p.id AS TEXT)=a.entity_id AND (p.owner_id IS NULL OR p.owner_id=@viewer)))
        AND (a.entity<>'treasury_account' OR EXISTS(SELECT 1 FROM treasury_accounts p WHERE CAST(p.id AS TEXT)=a.entity_id AND (p.owner_id IS NULL OR p.owner_id=@viewer)))
        AND (@entity IS NULL OR a.entity = @entity) AND (@entityId IS NULL OR a.entity_id = @entityId) AND (@op IS NULL OR a.operator_id = @op) AND (@from IS NULL OR a.at >= @from) AND (@to IS NULL OR a.at <= @to) ORDER BY a.id DESC LIMIT @limit",
        new { entity, entityId, op = operatorId, from, to, viewer = principal.OperatorId, limit = Math.Clamp(limit, 1, 2000) })
        .Select(a => new AuditEntryDto(a.Id, a.At, a.OperatorId, a.OperatorName, a.TerminalId, a.Action, a.Entity, a.EntityId, a.BeforeJson, a.AfterJson)).ToList());
    /// <summary>Lettura incrementale del change feed (per il sincronismo)</summary>
    public IReadOnlyList<ChangeEventDto> ChangesSince(long seq, int limit = 500) => db.Read(c => c.Query<ChangeEvent>("SELECT * FROM change_feed WHERE seq > @seq ORDER BY seq LIMIT @limit", new { seq, limit = Math.Clamp(limit, 1, 5000) })
        .Select(e => new ChangeEventDto(e.Seq, e.At, e.Entity, e.EntityId, e.Action, e.SiteCode)).ToList());
    /// <summary>
    /// Returns 0 when the feed is empty. ChangesSince returns only seq values strictly greater than
    /// the one passed, so 0 reads from the start.
    /// </summary>
    public long LastChangeSeq() => db.Read(c => c.ExecuteScalar<long?>("SELECT MAX(seq) FROM change_feed") ?? 0);
    public int PurgeChangeFeed(int keepDays) => db.Read(c => c.Execute("DELETE FROM change_feed WHERE at < @cutoff", new { cutoff = Iso.Format(clock.UtcNow.AddDays(-keepDays)) }));
    /// <summary>
    /// Values are raw JSON text. Unless includeSecrets is set, any key containing "secret" in any
    /// letter case is dropped.
    /// </summary>
    public Dictionary<string, string> Settings(bool includeSecrets = false)
        => db.Read(c => c.Query<(string Key, string Value)>("SELECT key, value_json FROM settings ORDER BY key")
            .Where(x => includeSecrets || !x.Key.Contains("secret", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(x => x.Key, x => x.Value));
    public string? Setting(string key) => db.Read(c => c.ExecuteScalar<string?>("SELECT value_json FROM settings WHERE key = @key", new { key }));
    public T? Setting<T>(string key) => Json.Deserialize<T>(Setting(key));
    public void SaveSetting(string key, string valueJson, Actor actor)
    {
        // Validation happens before any database work, so invalid input touches nothing.
        new Validator().Require(key, "Chiave", 120).Require(valueJson, "Valore", 100000).ThrowIfInvalid();
        // The parse only proves the text is well-formed JSON, so plain text has to be sent quoted.
        try { JsonDocument.Parse(valueJson).Dispose(); } catch (JsonException) { throw new ValidationException("Il valore deve essere JSON valido (es. \"testo\", 5, true)."); }
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            // The old value is read inside the same transaction, so the audit's before-value is
            // exactly what the upsert replaces. It is null for a new key.
            var old = c.ExecuteScalar<string?>("SELECT value_json FROM settings WHERE key = @key", new { key }, t);
            c.Execute("INSERT INTO settings(key, value_json, updated_at) VALUES (@key, @valueJson, @now) ON CONFLICT(key) DO UPDATE SET value_json = excluded.value_json, updated_at = excluded.updated_at", new { key, valueJson, now }, t);
            StoreHelpers.Audit(c, t, actor, now, "setting", "settings", key, old, valueJson);
            // The change-feed entry lets sync readers of ChangesSince see the update.
            StoreHelpers.Change(c, t, now, "settings", key, "update");
        });
    }
    /// <summary>Gli allegati vanno sempre filtrati da chi è il proprietario dell'entità referenziata.</summary>
    public void RequireAttachmentAccess(string type, long id, Principal principal) => db.Read(c => { AttachmentAccess.Require(c, type, id, principal); return 0; });
    /// <summary>
    /// Stores the attachment's metadata and the given storedPath; it does not write file content.
    /// </summary>
    public Attachment SaveAttachment(string refType, long refId, string fileName, string? contentType, long size, string sha256, string storedPath, Actor actor)
    {
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            // The insert and last_insert_rowid run in one command on the same connection, so the
            // id belongs to this row.
            var id = c.ExecuteScalar<long>("INSERT INTO attachments(ref_type, ref_id, file_name, content_type, size_bytes, sha256, stored_path, uploaded_by, created_at) VALUES (@refType, @refId, @fileName, @contentType, @size, @sha256, @storedPath, @op, @now); SELECT last_insert_rowid();",
                new { refType, refId, fileName, contentType, size, sha256, storedPath, op = actor.OperatorId, now }, t);
            StoreHelpers.Audit(c, t, actor, now, "attach", refType, refId, null, new { fileName, size });
            // The row is re-read so the returned entity carries the values as stored.
            return c.QuerySingle<Attachment>("SELECT * FROM attachments WHERE id = @id", new { id }, t);
        });
    }
    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public Attachment? Attachment(long id) => db.Read(c => c.QuerySingleOrDefault<Attachment>("SELECT * FROM attachments WHERE id = @id", new { id }));
    public IReadOnlyList<AttachmentDto> Attachments(string refType, long refId) => db.Read(c => c.Query<Attachment>("SELECT * FROM attachments WHERE ref_type = @refType AND ref_id = @refId ORDER BY id", new { refType, refId })
        .Select(a => new AttachmentDto(a.Id, a.RefType, a.RefId, a.FileName, a.ContentType, a.SizeBytes, a.Sha256, a.CreatedAt)).ToList());
    public IReadOnlyList<ImportRunDto> ImportRuns() => db.Read(c => c.Query<ImportRun>("SELECT * FROM import_runs ORDER BY id DESC LIMIT 100")
        .Select(r => new ImportRunDto(r.Id, r.Source, r.FileName, r.Sha256, r.ReferenceDate, r.StartedAt, r.FinishedAt, r.Status, r.SummaryJson)).ToList());
    /// <summary>
    /// Returns 0 when no migration has been recorded.
    /// </summary>
    public int SchemaVersion() => db.Read(c => (int)(c.ExecuteScalar<long?>("SELECT MAX(version) FROM eo_schema_migrations") ?? 0));
    public (int approved, int pending) TerminalCounts() => db.Read(c =>
    {
        // Both counts come back in one round trip and are narrowed to int.
        var v = c.QuerySingle<(long, long)>("SELECT (SELECT COUNT(*) FROM terminals WHERE status = 'approved'), (SELECT COUNT(*) FROM terminals WHERE status = 'pending')");
        return ((int)v.Item1, (int)v.Item2);
    });
    /// <summary>
    /// Returns 0 if the file cannot be read, for example when it does not exist yet.
    /// </summary>
    public long DatabaseSize() { try { return new FileInfo(db.Options.Path).Length; } catch { return 0; } }
    /// <summary>Backup dell'archivio. La pulizia automatica dei vecchi backup è una decisione dell'utente: il backup non cancella nulla.</summary>
    public string Backup(string targetDirectory)
    {
        Directory.CreateDirectory(targetDirectory);
        var path = BackupBundle.Create(db, targetDirectory, Iso.Now(clock));
        // The timestamp is written only after BackupBundle.Create returns, so a failed backup
        // leaves backup.last_at unchanged. The value is JSON-serialized so Setting<string> can
        // read it back. Unlike SaveSetting, this write adds no audit or change-feed entry.
        db.Read(c => c.Execute("INSERT INTO settings(key, value_json, updated_at) VALUES ('backup.last_at', @v, @now) ON CONFLICT(key) DO UPDATE SET value_json = excluded.value_json, updated_at = excluded.updated_at",
            new { v = Json.Serialize(Iso.Now(clock)), now = Iso.Now(clock) }));
        return path;
    }
}
