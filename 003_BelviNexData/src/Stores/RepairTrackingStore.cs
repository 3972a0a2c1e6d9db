/*
 * Manages the public tracking link for each repair, from staff edits through background
 * publication. Save creates or rotates the link token, storing it encrypted with its SHA-256 hash,
 * and sets the customer message. It also bumps the version and clears fingerprint and
 * last_revision, so the repair becomes due again. A sender takes ids from DueIds, calls Build for
 * a payload, and reports back through Complete. Get shows a URL only when the current revision was
 * confirmed under the site's current link version.
 */
using System.Text.Json;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
namespace BelviNex.Data.Stores;

public sealed class RepairTrackingStore(SqliteDatabase db, IClock clock, SecretBox secrets, SiteSyncStore site)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Revision and LinkVersion let Complete recognise whether the row has changed since this
    /// dispatch was built.
    /// </summary>
    public sealed record Dispatch(long RepairId, long Revision, long LinkVersion, string Payload);
    private sealed class RepairRow { public long Id { get; set; } public long Number { get; set; } public string Numbering { get; set; } = ""; public string SiteCode { get; set; } = ""; public string? CurrentSiteCode { get; set; } public string Status { get; set; } = ""; public string UpdatedAt { get; set; } = ""; public string? DeliveredAt { get; set; } public string? CancelledAt { get; set; } }
    private sealed class Row { public bool Enabled { get; set; } public string RepairKey { get; set; } = ""; public byte[] TokenCipher { get; set; } = []; public byte[] TokenNonce { get; set; } = []; public string TokenHash { get; set; } = ""; public string Message { get; set; } = ""; public string IssuedAt { get; set; } = ""; public string UpdatedAt { get; set; } = ""; public long Version { get; set; } public long Revision { get; set; } public string? Payload { get; set; } public string? Fingerprint { get; set; } public long? LinkVersion { get; set; } public long? LastRevision { get; set; } public string? LastSentAt { get; set; } public string? LastError { get; set; } }

    /// <summary>
    /// A missing tracking row yields a disabled result with version 0. The URL needs the link
    /// enabled, the site approved, the same link version as the site, an unexpired link, and the
    /// current revision confirmed at least once. The decrypted token goes after the '#' in the URL.
    /// </summary>
    public RepairTrackingDto Get(long id, Principal p) { var s = site.Get(); return db.Read<RepairTrackingDto>(c => { var r = c.QuerySingleOrDefault<RepairRow>("SELECT id,site_code,current_site_code,status,delivered_at,cancelled_at FROM repairs WHERE id=@id", new { id }) ?? throw new NotFoundException("Riparazione non trovata."); Access(r, p); var t = c.QuerySingleOrDefault<Row>("SELECT * FROM repair_tracking WHERE repair_id=@id", new { id }); if (t == null) return new(false, null, "", 0, null, null, false); bool confirmed = t.Enabled && s.Status == "approved" && t.LinkVersion == s.LinkVersion && Expires(t, r) > clock.UtcNow && t.LastRevision == t.Revision && t.LastSentAt != null; var url = confirmed ? $"{s.SiteUrl.TrimEnd('/')}/stato-riparazione#{secrets.Decrypt(t.TokenCipher, t.TokenNonce)}" : null; return new(t.Enabled, url, t.Message, t.Version, t.LastSentAt, t.LastError, confirmed); }); }
    public RepairTrackingDto Save(long id, RepairTrackingRequest request, Principal p, Actor actor)
    {
        // A null message becomes empty and the trimmed text is limited to 1000 characters. Only
        // enabling needs an approved site with a token, so a link can still be revoked while the
        // site is unlinked.
        p.Require(Permission.SiteSettingsEdit); var message = (request.Message ?? "").Trim(); if (message.Length > 1000) throw new ValidationException("Messaggio cliente: massimo 1000 caratteri."); SiteSyncStore.Settings s = site.Get(); if (request.Enabled && (s.Status != "approved" || s.Token == null)) throw new ValidationException("Collegare prima il sito e assegnare la delega Stato riparazioni al server."); var now = Iso.Now(clock);
        db.InTransaction((c, tx) =>
        {
            RepairRow repair = c.QuerySingleOrDefault<RepairRow>("SELECT id,site_code,current_site_code FROM repairs WHERE id=@id", new { id }, tx) ?? throw new NotFoundException("Riparazione non trovata."); Access(repair, p);
            // A missing row counts as version 0, so the first save must send ExpectedVersion 0.
            var t = c.QuerySingleOrDefault<Row>("SELECT * FROM repair_tracking WHERE repair_id=@id", new { id }, tx); if ((t?.Version ?? 0) != request.ExpectedVersion) throw new ConcurrencyException("Stato online modificato: ricaricare la scheda.", null);
            // Disabling a repair that has no row returns before the audit step and writes nothing.
            // Only the ciphertext and the hash of the new token are stored.
            if (t == null) { if (!request.Enabled) return 0; var token = Tokens.NewToken(32); var enc = secrets.Encrypt(token); c.Execute("INSERT INTO repair_tracking(repair_id,repair_key,token_cipher,token_nonce,token_hash,message,issued_at,updated_at) VALUES(@id,@key,@cipher,@nonce,@hash,@message,@now,@now)", new { id, key = Guid.NewGuid().ToString(), cipher = enc.Item1, nonce = enc.Item2, hash = Tokens.Sha256Hex(token), message, now }, tx); }
            else { if (request.RenewLink || (request.Enabled && !t.Enabled)) { var token = Tokens.NewToken(32); var enc = secrets.Encrypt(token); c.Execute("UPDATE repair_tracking SET token_cipher=@cipher,token_nonce=@nonce,token_hash=@hash,issued_at=@now WHERE repair_id=@id", new { id, cipher = enc.Item1, nonce = enc.Item2, hash = Tokens.Sha256Hex(token), now }, tx); }
            // With fingerprint set to NULL, a Complete for a dispatch built before this save
            // matches no row. Build also makes a fresh revision.
            c.Execute("UPDATE repair_tracking SET enabled=@Enabled,message=@message,updated_at=@now,version=version+1,fingerprint=NULL,last_revision=NULL WHERE repair_id=@id", new { id, request.Enabled, message, now }, tx); }
            // The audit action follows the requested state, so a change to the message alone is
            // logged as "enable" or "revoke".
            StoreHelpers.Audit(c, tx, actor, now, request.Enabled ? "enable" : "revoke", "repair_tracking", id, null, new { request.Enabled, request.RenewLink }); return 0;
        }, true); return Get(id, p);
    }
    /// <summary>
    /// Enabled rows are always listed, while disabled rows are listed only until their revision is
    /// confirmed. Rows never attempted sort first because NULL becomes '', and at most 50 are
    /// taken.
    /// </summary>
    public IReadOnlyList<long> DueIds() => db.Read(c => c.Query<long>("SELECT repair_id FROM repair_tracking WHERE enabled=1 OR last_revision IS NULL OR last_revision<>revision ORDER BY COALESCE(last_attempt_at,'') LIMIT 50").ToList());
    public Dispatch? Build(long id, long linkVersion)
    {
        var now = clock.UtcNow;
        return db.InTransaction((c, tx) =>
        {
            var t = c.QuerySingleOrDefault<Row>("SELECT * FROM repair_tracking WHERE repair_id=@id", new { id }, tx); if (t == null) return null;
            // When the site's link version has changed since the last build, the token is rotated.
            // The in-memory fields are also updated so the fingerprint and payload below use the
            // new hash. A row never built has a null LinkVersion and keeps its token.
            if (t.LinkVersion != null && t.LinkVersion != linkVersion) { var token = Tokens.NewToken(32); var enc = secrets.Encrypt(token); t.TokenHash = Tokens.Sha256Hex(token); t.IssuedAt = Iso.Format(now); t.Fingerprint = null; t.LastRevision = null; c.Execute("UPDATE repair_tracking SET token_cipher=@cipher,token_nonce=@nonce,token_hash=@hash,issued_at=@at,version=version+1,last_revision=NULL,fingerprint=NULL WHERE repair_id=@id", new { id, cipher = enc.Item1, nonce = enc.Item2, hash = t.TokenHash, at = t.IssuedAt }, tx); }
            // Because the ordinal comparison picks the later of the two update times, it relies on
            // both times being sortable ISO text.
            var repair = c.QuerySingle<RepairRow>("SELECT id,number,numbering,site_code,status,updated_at,delivered_at,cancelled_at FROM repairs WHERE id=@id", new { id }, tx); var ts = string.CompareOrdinal(t.UpdatedAt, repair.UpdatedAt) > 0 ? t.UpdatedAt : repair.UpdatedAt; var data = new RepairTrackingData(Numbering.Display(repair.Numbering, repair.Number), repair.Status, repair.SiteCode, t.Message, ts); var expires = Iso.Format(Expires(t, repair));
            var fp = Tokens.Sha256Hex(JsonSerializer.Serialize(new { data, expires, t.Enabled, tokenHash = t.TokenHash, link = linkVersion }, Json));
            // Nothing is sent when the content is unchanged, that revision is confirmed, and the
            // last confirmed send was under five minutes ago.
            if (t.Fingerprint == fp && t.LastRevision == t.Revision && t.LastSentAt != null && now - Iso.Parse(t.LastSentAt) < TimeSpan.FromMinutes(5)) return null;
            // Unchanged content that is not yet confirmed is retried with the same revision and
            // payload. Otherwise the new revision is the larger of the current time in
            // milliseconds and the previous revision plus one. For example, with a stored 500 and
            // a clock reading of 400, the new revision is 501. A disabled link is published with
            // the deleted flag set.
            long rev = t.Revision; string payload; if (t.Fingerprint == fp && t.LastRevision != t.Revision && t.Payload != null) payload = t.Payload; else { rev = Math.Max(now.ToUnixTimeMilliseconds(), t.Revision + 1); payload = JsonSerializer.Serialize(new RepairTrackingPublication(t.RepairKey, t.TokenHash, rev, !t.Enabled, expires, data), Json); }
            // last_attempt_at drives the ordering in DueIds, so repeatedly failing rows move to
            // the back.
            c.Execute("UPDATE repair_tracking SET revision=@revision,payload=@payload,fingerprint=@fingerprint,link_version=@linkVersion,last_attempt_at=@at WHERE repair_id=@id", new { id, revision = rev, payload, fingerprint = fp, linkVersion, at = Iso.Format(now) }, tx);
            return new Dispatch(id, rev, linkVersion, payload);
        }, true);
    }
    /// <summary>
    /// A failed send records the error but keeps last_revision and last_sent_at. A success
    /// overwrites last_error with the given value.
    /// </summary>
    public void Complete(Dispatch job, bool confirmed, string? error) => db.Read(c => c.Execute("UPDATE repair_tracking SET last_revision=CASE WHEN @confirmed THEN @Revision ELSE last_revision END,last_sent_at=CASE WHEN @confirmed THEN @now ELSE last_sent_at END,last_error=@error WHERE repair_id=@RepairId AND revision=@Revision AND link_version=@LinkVersion AND fingerprint IS NOT NULL", new { job.RepairId, job.Revision, job.LinkVersion, confirmed, now = Iso.Now(clock), error }));
    /// <summary>
    /// Non-admins may reach a repair from either its original site or its current site.
    /// </summary>
    private static void Access(RepairRow repair, Principal p) { if (!p.IsAdmin && p.SiteCode != repair.SiteCode && p.SiteCode != repair.CurrentSiteCode) throw new ForbiddenException("Riparazione di un’altra sede."); }
    /// <summary>
    /// A link expires 180 days after issue, or 30 days after delivery or cancellation if that is
    /// earlier. For example, issued on day 0 and delivered on day 10 gives expiry on day 40. A
    /// closing date that cannot be parsed is ignored.
    /// </summary>
    static DateTimeOffset Expires(Row r, RepairRow repair) { var e = Iso.Parse(r.IssuedAt).AddDays(180); var closed = repair.Status == "consegnato" ? repair.DeliveredAt : repair.Status == "annullato" ? repair.CancelledAt : null; if (closed != null && DateTimeOffset.TryParse(closed, out var c) && c.AddDays(30) < e) e = c.AddDays(30); return e; }
}
