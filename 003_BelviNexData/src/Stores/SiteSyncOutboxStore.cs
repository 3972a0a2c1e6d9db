/*
 * Keeps the lifecycle of outbound site sync jobs in SQLite through Dapper. Prepare validates,
 * serializes and hashes one snapshot per link version. Claim moves a row to dispatching and
 * returns its stored JSON and attempt number. Finish records the result only when the claim's
 * attempt and version still match. Resolve lets an administrator close a row by hand, and
 * RecoverAfterRestart turns leftover dispatching rows uncertain. Every state change runs in a
 * transaction and bumps the row's version, which callers pass back as an optimistic check; the
 * settings row with id 1 is updated only while its link version and URL still match the job.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using Sec = System.Security.Cryptography;
using Text = System.Text;
using Json = System.Text.Json;

namespace BelviNex.Data.Stores;

// ============================================================= SITE SYNC =====
// Master-only outbox/history for provisional site->master attempts. A queued row stores the exact
// validated payload and its hash. The client may claim only that row, never resupply JSON, so an
// outbox operation cannot turn a browser action into arbitrary catalogue/stock replacement.
// A process restart cannot prove whether the site accepted an in-flight fetch; interrupted rows
// therefore become "uncertain" and require an explicit retry or administrator reconciliation.
public sealed class SiteSyncOutboxStore(SqliteDatabase db, IClock clock)
{
    private const string ActiveStates = "('pending','dispatching','uncertain')";
    /// <summary>
    /// Runs the SalesCreate permission check first, then rejects any principal whose IsAdmin is
    /// false, so the permission alone is not enough.
    /// </summary>
    private static void Admin(Principal p)
    {
        p.Require(Permission.SalesCreate);
        if (!p.IsAdmin) throw new ForbiddenException("Coda sito riservata all'amministratore.");
    }
    public Page<SiteSyncOutboxDto> List(Principal p, int page = 1, int pageSize = 50)
    {
        // Out-of-range arguments are corrected, not refused: page 0 with size 500 becomes page 1
        // with size 100.
        Admin(p); page = Math.Max(1, page); pageSize = Math.Clamp(pageSize, 1, 100);
        return db.Read(c =>
        {
            // Newest rows come first by id. The 1L makes the offset a long, so a very large page
            // number cannot overflow int: page 3 at size 50 gives offset 100.
            var rows = c.Query<Row>("SELECT * FROM site_sync_outbox ORDER BY id DESC LIMIT @pageSize OFFSET @offset", new { pageSize, offset = (page - 1L) * pageSize }).Select(Dto).ToArray();
            // The total counts the whole table, not just the returned page.
            return new Page<SiteSyncOutboxDto>(rows, c.ExecuteScalar<int>("SELECT COUNT(*) FROM site_sync_outbox"), page, pageSize);
        });
    }
    public IReadOnlyList<SiteSyncAttemptDto> Attempts(long id, Principal p)
    {
        Admin(p); return db.Read(c =>
        {
            // Called only so that an unknown id throws NotFoundException; an empty result then
            // means the job exists but has never been claimed.
            Load(c, null, id);
            return c.Query<AttemptRow>("SELECT attempt,started_at,finished_at,state,status_code,message FROM site_sync_attempts WHERE outbox_id=@id ORDER BY attempt", new { id }).Select(r => new SiteSyncAttemptDto(r.Attempt, r.StartedAt, r.FinishedAt, r.State, r.StatusCode, r.Message)).ToArray()!;
        });
    }

    public string Payload(long id, Principal p)
    {
        // The hash is checked before the JSON is returned, so a payload that no longer matches its
        // stored hash is never handed out.
        Admin(p); return db.Read(c => { var row = Load(c, null, id); VerifyHash(row); return row.PayloadJson; });
    }

    /// <summary>
    /// Has no permission check, unlike List. QuerySingleOrDefault throws if more than one active
    /// row matches, so it depends on Prepare keeping at most one active row per link version.
    /// </summary>
    public SiteSyncOutboxDto? Active(long linkVersion) => db.Read(c =>
    {
        var r = c.QuerySingleOrDefault<Row>("SELECT * FROM site_sync_outbox WHERE link_version=@linkVersion AND state IN ('pending','dispatching','uncertain')", new { linkVersion });
        return r is null ? null : Dto(r);
    });

    // Stores one validated payload for exactly one link version. A duplicate request for the
    // same version returns the already-active row without replacing payload or counting an attempt.
    public SiteSyncOutboxDto Prepare(SiteSyncStore.Built built, SiteSyncStore.Settings settings, long? operatorId)
    {
        // Rejected before any transaction opens, so a preview with errors never reaches the
        // database.
        if (built.Preview.Errors.Count > 0) throw new ValidationException("Correggere l'anteprima prima di accodare.");
        return db.InTransaction((c, t) =>
        {
            // The link is checked inside the same transaction as the insert, so a link changed
            // concurrently cannot receive a new row.
            RequireLink(c, t, settings.LinkVersion, settings.SiteUrl);
            var existing = c.QuerySingleOrDefault<Row>("SELECT * FROM site_sync_outbox WHERE link_version=@v AND state IN ('pending','dispatching','uncertain')", new { v = settings.LinkVersion }, t);
            if (existing != null) return Dto(existing);
            var last = c.ExecuteScalar<long?>("SELECT MAX(revision) FROM site_sync_outbox WHERE link_version=@v", new { v = settings.LinkVersion }, t);
            // Revisions strictly increase within a link version: snapshot revision 1000 with a
            // previous maximum of 1500 gives 1501; with no previous row, the snapshot's own
            // revision is used if it is at least 1.
            var artifactRevision = Math.Max(built.Snapshot.Revision, (last ?? 0) + 1);
            // The chosen revision is read as Unix milliseconds and passed to Stamp. The payload
            // carries Stamp's revision and timestamp, while the row's revision column stores
            // artifactRevision.
            var (revision, generatedAt) = SiteSyncValidator.Stamp(DateTimeOffset.FromUnixTimeMilliseconds(artifactRevision));
            var payload = built.Snapshot with { Revision = revision, GeneratedAt = generatedAt };
            // Checks both the object against the current clock and the exact serialized text; any
            // issue from either aborts the enqueue.
            var json = SiteSyncValidator.Serialize(payload); var issues = SiteSyncValidator.Validate(payload, clock.UtcNow).Concat(SiteSyncValidator.ValidateSerialized(json));
            if (issues.Any()) throw new ValidationException("Snapshot non valido o orologio arretrato: invio non accodato.");
            // The hash is taken over the same string that is stored, so VerifyHash later compares
            // identical bytes.
            var now = Iso.Now(clock); var hash = Hash(json);
            var id = c.ExecuteScalar<long>("INSERT INTO site_sync_outbox(link_version,site_url,revision,generated_at,payload_json,payload_hash,products,stock,created_at,updated_at,operator_id) VALUES(@linkVersion,@siteUrl,@revision,@generatedAt,@json,@hash,@products,@stock,@now,@now,@operatorId); SELECT last_insert_rowid();",
                new { linkVersion = settings.LinkVersion, siteUrl = settings.SiteUrl, revision = artifactRevision, generatedAt, json, hash, products = payload.Products.Count, stock = payload.Stock.Count, now, operatorId }, t);
            // The audit actor carries only the operator id, since Prepare receives no principal.
            StoreHelpers.Audit(c, t, new Actor(operatorId, null, null, null), now, "enqueue", "site_sync_outbox", id, null, new { revision = artifactRevision, hash, settings.LinkVersion });
            // Reloaded so the returned DTO includes columns filled by the database, such as state
            // and version.
            return Dto(Load(c, t, id));
        }, true);
    }

    // First explicit dispatch for a pending job, or an explicit retry for a job already in
    // uncertain state. Normal automatic sync may retry only through State == pending.
    public Dispatch Claim(long id, int expectedVersion, bool explicitRetry, long? expectedLinkVersion = null) => db.InTransaction((c, t) =>
    {
        var row = Load(c, t, id);
        // Checked only when the caller supplies it, and before the link check, so a link that
        // changed after the caller read the job gives this specific message.
        if (expectedLinkVersion is { } expected && row.LinkVersion != expected) throw new ConcurrencyException("Collegamento cambiato durante la preparazione del tentativo.");
        RequireLink(c, t, row.LinkVersion, row.SiteUrl);
        if (row.Version != expectedVersion) throw new ConcurrencyException("Invio aggiornato: ricaricare la coda.");
        // Only pending may be claimed without explicitRetry; uncertain needs explicitRetry; every
        // other state is refused.
        if (row.State != "pending" && !(explicitRetry && row.State == "uncertain"))
            throw new ConcurrencyException("Invio già prenotato o da riconciliare; nessun nuovo tentativo automatico.");
        VerifyHash(row);
        // The stored payload is validated again against the current time, so one that was valid
        // when queued but is now stale is refused, not resent.
        if (SiteSyncValidator.Validate(Json.JsonSerializer.Deserialize<SiteSyncSnapshot>(row.PayloadJson, SiteSyncValidator.Json)!, clock.UtcNow).Any())
            throw new ValidationException("Il payload conservato non è più nella finestra di dieci minuti del sito. Riconciliare o abbandonare l'invio prima di generarne uno nuovo.");
        var now = Iso.Now(clock);
        var attempt = row.Attempts + 1;
        // One batch sets the job to dispatching with a bumped version, inserts the attempt row
        // with the new number, and stamps last_attempt_at on the settings. The transaction commits
        // all three or none.
        c.Execute("UPDATE site_sync_outbox SET state='dispatching',attempts=@attempt,version=version+1,last_attempt_at=@now,updated_at=@now,message='Tentativo in corso' WHERE id=@id; INSERT INTO site_sync_attempts(outbox_id,attempt,started_at,state) VALUES(@id,@attempt,@now,'dispatching'); UPDATE site_sync_settings SET last_attempt_at=@now WHERE id=1",
            new { id, attempt, now }, t);
        // Built from the reloaded row, so Job.Version is the post-claim version that Finish
        // compares against.
        return new Dispatch(Dto(Load(c, t, id)), row.PayloadJson, attempt);
    }, true);

    public SiteSyncOutboxDto Finish(Dispatch dispatch, int code, string state, string message, long? operatorId)
    {
        // Only these three outcomes can be reported by a dispatcher; obsolete is chosen internally
        // and the manual outcomes come through Resolve.
        if (state is not ("confirmed" or "uncertain" or "rejected")) throw new ArgumentException("Esito non ammesso.");
        var result = db.InTransaction((c, t) =>
        {
            var row = Load(c, t, dispatch.Job.Id);
            // A second Finish for the same Dispatch fails here, because the first one moved the
            // state on and bumped the version.
            if (row.State != "dispatching" || row.Attempts != dispatch.Attempt || row.Version != dispatch.Job.Version)
                throw new ConcurrencyException("Esito del tentativo già acquisito o riconciliato.");
            // Unlike RequireLink, this ignores approval status and token and compares only link
            // version and URL.
            var currentLink = c.ExecuteScalar<long>("SELECT COUNT(*) FROM site_sync_settings WHERE id=1 AND link_version=@v AND site_url=@url", new { v = row.LinkVersion, url = row.SiteUrl }, t) > 0;
            var now = Iso.Now(clock);
            // When the link changed, the row and attempt are stored as obsolete and the settings
            // are left untouched.
            var effectiveState = currentLink ? state : "obsolete";
            var effectiveMessage = currentLink ? message : "Collegamento cambiato durante il tentativo; il nuovo collegamento non è stato aggiornato.";
            c.Execute("UPDATE site_sync_outbox SET state=@state,status_code=@code,message=@message,updated_at=@now,version=version+1 WHERE id=@id; UPDATE site_sync_attempts SET state=@state,status_code=@code,message=@message,finished_at=@now WHERE outbox_id=@id AND attempt=@attempt",
                new { id = row.Id, state = effectiveState, code, message = effectiveMessage, now, attempt = dispatch.Attempt }, t);
            if (currentLink) RecordOutcome(c, t, row, state, code, message, now, operatorId);
            return (Dto(Load(c, t, row.Id)), currentLink);
        }, true);
        // Thrown only after InTransaction has returned, so the obsolete result is already written
        // when the caller sees the exception.
        return result.Item2 ? result.Item1 : throw new ConcurrencyException("Collegamento cambiato: risposta del vecchio invio conservata nello storico.");
    }

    public SiteSyncOutboxDto Resolve(long id, SiteSyncResolveRequest request, Principal p, Actor actor)
    {
        Admin(p); var note = StoreHelpers.Clean(request.Note);
        // The note is cleaned first and must then be 10 to 2000 characters long; a note that
        // cleans to null is refused.
        if (note is null || note.Length is < 10 or > 2000) throw new ValidationException("Indicare un'evidenza o una motivazione da 10 a 2000 caratteri.");
        if (request.Outcome is not ("confirmed" or "abandoned")) throw new ValidationException("Esito di riconciliazione non valido.");
        return db.InTransaction((c, t) =>
        {
            var row = Load(c, t, id);
            if (row.Version != request.ExpectedVersion) throw new ConcurrencyException("Invio modificato: ricaricare.");
            if (row.State is not ("pending" or "uncertain")) throw new ConcurrencyException("L'invio non è riconciliabile in questo stato.");
            // A row that was never tried, still pending, can only be abandoned; confirming needs
            // uncertain.
            if (request.Outcome == "confirmed" && row.State != "uncertain")
                throw new ValidationException("Un invio mai tentato non può essere dichiarato ricevuto.");
            var now = Iso.Now(clock); var state = request.Outcome == "confirmed" ? "confirmed_manual" : "abandoned";
            c.Execute("UPDATE site_sync_outbox SET state=@state,resolution_note=@note,updated_at=@now,version=version+1,message=@message WHERE id=@id",
                new { id, state, note, now, message = state == "confirmed_manual" ? "Ricezione confermata manualmente dall'amministratore" : "Invio abbandonato esplicitamente; non equivale a cancellazione sul sito" }, t);
            // Abandoning never changes the settings. A manual confirmation updates them only while
            // the job's link is still current, and it is logged with status code 0.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM site_sync_settings WHERE id=1 AND link_version=@v AND site_url=@url", new { v = row.LinkVersion, url = row.SiteUrl }, t) > 0
                && state == "confirmed_manual")
                RecordOutcome(c, t, row, state, 0, "Ricezione confermata manualmente, vedere evidenza nella coda.", now, p.OperatorId);
            // Logs the prior state, revision and hash alongside the new outcome and note.
            StoreHelpers.Audit(c, t, actor, now, "reconcile", "site_sync_outbox", id, new { row.State, row.Revision, row.PayloadHash }, new { outcome = state, note });
            return Dto(Load(c, t, id));
        }, true);
    }

    /// <summary>
    /// Runs with no permission check and moves every dispatching attempt and job to uncertain. It
    /// returns the number of outbox rows changed.
    /// </summary>
    public int RecoverAfterRestart() => db.InTransaction((c, t) =>
    {
        var now = Iso.Now(clock);
        c.Execute("UPDATE site_sync_attempts SET state='uncertain',finished_at=@now,message='Servizio riavviato durante il tentativo' WHERE state='dispatching'", new { now }, t);
        return c.Execute("UPDATE site_sync_outbox SET state='uncertain',version=version+1,updated_at=@now,message='Riavvio durante il tentativo: verificare prima di un nuovo invio' WHERE state='dispatching'", new { now }, t);
    }, true);

    /// <summary>
    /// Writes the shared settings summary and one log row per outcome.
    /// </summary>
    private static void RecordOutcome(IDbConnection c, IDbTransaction t, Row row, string state, int code, string message, string now, long? operatorId)
    {
        // The MAX keeps last_revision from going backward when an older revision is confirmed
        // after a newer one; success also clears last_error.
        if (state is "confirmed" or "confirmed_manual")
            c.Execute("UPDATE site_sync_settings SET last_revision=MAX(COALESCE(last_revision,0),@revision),last_sent_at=@now,last_result=@message,last_error=NULL,last_products=@products,last_stock=@stock,updated_at=@now WHERE id=1",
                new { revision = row.Revision, now, message, products = row.Products, stock = row.Stock }, t);
        else c.Execute("UPDATE site_sync_settings SET last_error=@message,updated_at=@now WHERE id=1", new { message, now }, t);
        // Applies to any outcome: a 401 marks the link revoked and turns off automatic sync.
        if (code == 401) c.Execute("UPDATE site_sync_settings SET status='revoked',auto_enabled=0 WHERE id=1", transaction: t);
        c.Execute("INSERT INTO site_sync_log(at,kind,revision,products,stock,status_code,message,operator_id) VALUES(@now,@kind,@revision,@products,@stock,@code,@message,@operatorId)",
            new { now, kind = state is "confirmed" or "confirmed_manual" ? "send" : "error", revision = row.Revision, products = row.Products, stock = row.Stock, code, message, operatorId }, t);
    }

    private static void RequireLink(IDbConnection c, IDbTransaction? t, long version, string url)
    {
        // Passes only when the settings row with id 1 matches the version and URL, is approved and
        // has a protected token.
        if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM site_sync_settings WHERE id=1 AND link_version=@version AND site_url=@url AND status='approved' AND token_protected IS NOT NULL", new { version, url }, t) != 1)
            throw new ConcurrencyException("Collegamento cambiato o non approvato: invio bloccato.");
    }
    /// <summary>
    /// Gives 64 lowercase hex characters from the SHA-256 of the UTF-8 bytes.
    /// </summary>
    private static string Hash(string json) => Convert.ToHexString(Sec.SHA256.HashData(Text.Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    private static void VerifyHash(Row r) { if (Hash(r.PayloadJson) != r.PayloadHash) throw new ValidationException("Integrità dell'invio non verificata: nessun dato trasmesso."); }
    private static Row Load(IDbConnection c, IDbTransaction? t, long id) =>
        c.QuerySingleOrDefault<Row>("SELECT * FROM site_sync_outbox WHERE id=@id", new { id }, t) ?? throw new NotFoundException("Invio non trovato.");
    /// <summary>
    /// PayloadJson is left out, so listing and status calls never carry the payload. It is returned
    /// only by Payload and in a Dispatch.
    /// </summary>
    private static SiteSyncOutboxDto Dto(Row r) => new(r.Id, r.LinkVersion, r.SiteUrl, r.Revision, r.GeneratedAt, r.PayloadHash, r.Products, r.Stock, r.State, r.Attempts, r.Version, r.CreatedAt, r.UpdatedAt, r.LastAttemptAt, r.StatusCode, r.Message, r.ResolutionNote);

    /// <summary>
    /// Json is the stored payload exactly as hashed. Attempt is the number written by Claim, and
    /// Finish requires it to match.
    /// </summary>
    public sealed record Dispatch(SiteSyncOutboxDto Job, string Json, int Attempt);
    /// <summary>
    /// The states written by this class are pending, dispatching, uncertain, confirmed, rejected,
    /// obsolete, confirmed_manual and abandoned. Version is the optimistic concurrency counter
    /// checked by Claim, Finish and Resolve.
    /// </summary>
    private sealed class Row
    {
        public long Id { get; set; }
        public long LinkVersion { get; set; }
        public string SiteUrl { get; set; } = "";
        public long Revision { get; set; }
        public string GeneratedAt { get; set; } = "";
        public string PayloadJson { get; set; } = "";
        public string PayloadHash { get; set; } = "";
        public int Products { get; set; }
        public int Stock { get; set; }
        public string State { get; set; } = "pending";
        public int Attempts { get; set; }
        public int Version { get; set; }
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public string? LastAttemptAt { get; set; }
        public int? StatusCode { get; set; }
        public string? Message { get; set; }
        public string? ResolutionNote { get; set; }
    }
    /// <summary>
    /// Claim writes one row per claim. FinishedAt stays null until Finish or RecoverAfterRestart
    /// closes it.
    /// </summary>
    private sealed class AttemptRow
    {
        public int Attempt { get; set; }
        public string StartedAt { get; set; } = "";
        public string? FinishedAt { get; set; }
        public string State { get; set; } = "";
        public int? StatusCode { get; set; }
        public string? Message { get; set; }
    }
}
