using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>
/// Impostazioni del POS carte per sede e registro dei pagamenti Protocollo 17. Un pagamento va da
/// new a pending quando parte verso il terminale, poi ad approved, declined o uncertain; not_sent
/// quando la richiesta non è mai uscita, abandoned quando un tentativo mai inviato viene chiuso.
/// </summary>
public sealed class PosStore
{
    private static readonly string[] LrcModes = ["stx", "std", "noext", "stx_noext"];
    private readonly SqliteDatabase _db;
    private readonly IClock _clock;
    // One exchange at a time per terminal address, held in memory: a restart frees every lock and
    // RecoverAfterRestart turns what was in flight into uncertain.
    private readonly ConcurrentDictionary<string, byte> _locks = new();

    public PosStore(SqliteDatabase db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>Terminal settings of one site, as plain values; Endpoint is "host:port".</summary>
    public sealed record Config(string SiteCode, bool Enabled, string Host, int Port, string TerminalId, string CashRegisterId, string LrcMode, bool Verified)
    {
        public string Endpoint => Host + ":" + Port;
    }

    /// <summary>The payment row entered under the terminal lock; Endpoint is the lock to release.</summary>
    public sealed record Lease(PosPaymentRow Row, Config Config, string Endpoint);

    public sealed class PosPaymentRow
    {
        public string Id { get; set; } = "";
        public string SiteCode { get; set; } = "";
        public long OperatorId { get; set; }
        public long? AmountCents { get; set; }
        public string? Description { get; set; }
        public string? Fingerprint { get; set; }
        public string? Endpoint { get; set; }
        public string Status { get; set; } = "new";
        public string? ResultJson { get; set; }
        public long? SaleId { get; set; }
        public string? ResolutionNote { get; set; }
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
    }

    private sealed class SettingsRow
    {
        public string SiteCode { get; set; } = "";
        public string? Host { get; set; }
        public int? Port { get; set; }
        public string? TerminalId { get; set; }
        public string? CashRegisterId { get; set; }
        public string? LrcMode { get; set; }
        public long Enabled { get; set; }
        public string? VerifiedAt { get; set; }
    }

    /// <summary>
    /// A site with no saved row gets the defaults (no host, port 2000, zero ids, LRC stx, disabled)
    /// and nothing is written.
    /// </summary>
    public Config Settings(string siteCode) => _db.Read(c =>
    {
        var s = c.QuerySingleOrDefault<SettingsRow>("SELECT * FROM pos_settings WHERE site_code = @siteCode", new { siteCode });
        return new Config(siteCode, s?.Enabled == 1, s?.Host ?? "", s?.Port ?? 2000, s?.TerminalId ?? "00000000", s?.CashRegisterId ?? "00000000",
            s?.LrcMode ?? "stx", s?.VerifiedAt is not null);
    });

    public PosSettingsDto SettingsDto(string siteCode) => ToDto(Settings(siteCode));

    /// <summary>
    /// A change of host, port, terminal id, register id or LRC mode drops the verification, and the
    /// POS can be enabled only once a probe has verified the saved values.
    /// </summary>
    public PosSettingsDto SaveSettings(string siteCode, PosSettingsRequest r, Principal principal, Actor actor)
    {
        principal.Require(Permission.SettingsEdit);
        principal.RequireSite(siteCode);
        string host = PortalText.Clean(r.Host, 80);
        if (host.Length > 0 && !IPAddress.TryParse(host, out _) && !Regex.IsMatch(host, "^[a-zA-Z0-9.-]+$"))
            throw new ValidationException("Indirizzo del POS non valido.");
        if (r.Port is < 1 or > 65535) throw new ValidationException("Porta del POS non valida.");
        // Blank ids fall back to eight zeros, as the terminal protocol does.
        string terminalId = PortalText.Clean(r.TerminalId, 8) is { Length: > 0 } ti ? ti : "00000000";
        string cashRegisterId = PortalText.Clean(r.CashRegisterId, 8) is { Length: > 0 } ci ? ci : "00000000";
        if (!Regex.IsMatch(terminalId, @"^\d{8}$") || !Regex.IsMatch(cashRegisterId, @"^\d{8}$"))
            throw new ValidationException("Identificativo terminale/cassa: servono 8 cifre.");
        if (!LrcModes.Contains(r.LrcMode)) throw new ValidationException("Modalità LRC non valida.");
        if (r.Enabled && host.Length == 0) throw new ValidationException("Indica l'indirizzo IP del POS.");
        string now = Iso.Now(_clock);
        return _db.InTransaction((c, t) =>
        {
            var old = c.QuerySingleOrDefault<SettingsRow>("SELECT * FROM pos_settings WHERE site_code = @siteCode", new { siteCode }, t);
            bool same = old is not null && old.Host == host && old.Port == r.Port && old.TerminalId == terminalId && old.CashRegisterId == cashRegisterId && old.LrcMode == r.LrcMode;
            string? verifiedAt = same ? old!.VerifiedAt : null;
            if (r.Enabled && verifiedAt is null) throw new ValidationException("Esegui il test del POS prima di abilitarlo.");
            c.Execute("""
                INSERT INTO pos_settings(site_code, host, port, terminal_id, cash_register_id, lrc_mode, enabled, verified_at, updated_at)
                VALUES (@siteCode, @host, @port, @terminalId, @cashRegisterId, @lrcMode, @enabled, @verifiedAt, @now)
                ON CONFLICT(site_code) DO UPDATE SET host = excluded.host, port = excluded.port, terminal_id = excluded.terminal_id, cash_register_id = excluded.cash_register_id,
                lrc_mode = excluded.lrc_mode, enabled = excluded.enabled, verified_at = excluded.verified_at, updated_at = excluded.updated_at
                """, new { siteCode, host, port = r.Port, terminalId, cashRegisterId, lrcMode = r.LrcMode, enabled = r.Enabled ? 1 : 0, verifiedAt, now }, t);
            StoreHelpers.Audit(c, t, actor, now, "configure", "pos_settings", siteCode, null, new { r.Enabled, host, r.Port, terminalId, cashRegisterId, r.LrcMode });
            return new PosSettingsDto(siteCode, r.Enabled, host, r.Port, terminalId, cashRegisterId, r.LrcMode, verifiedAt is not null);
        });
    }

    /// <summary>Records a successful probe: the terminal id and LRC mode it answered with become the saved ones.</summary>
    public void MarkVerified(string siteCode, string terminalId, string lrcMode, Actor actor)
    {
        string now = Iso.Now(_clock);
        _db.InTransaction((c, t) =>
        {
            c.Execute("UPDATE pos_settings SET terminal_id = @terminalId, lrc_mode = @lrcMode, verified_at = @now, updated_at = @now WHERE site_code = @siteCode",
                new { siteCode, terminalId, lrcMode, now }, t);
            StoreHelpers.Audit(c, t, actor, now, "verify", "pos_settings", siteCode, null, new { terminalId, lrcMode });
        });
    }

    public bool IsLocked(string endpoint) => _locks.ContainsKey(endpoint);

    public bool TryLock(string endpoint) => _locks.TryAdd(endpoint, 0);

    public void Unlock(string endpoint) => _locks.TryRemove(endpoint, out _);

    /// <summary>A payment pending or uncertain on this terminal keeps it from any new exchange.</summary>
    public bool HasOpenOperations(string endpoint) => _db.Read(c =>
        c.ExecuteScalar<long>("SELECT COUNT(*) FROM pos_payments WHERE endpoint = @endpoint AND status IN ('pending','uncertain')", new { endpoint }) > 0);

    /// <summary>
    /// Takes the terminal lock and returns the payment for this request id, creating it as new on
    /// first sight. A request id seen before must carry the same fingerprint. The lock is released
    /// here if anything fails, otherwise by the caller through the lease.
    /// </summary>
    public Lease Enter(string requestId, string siteCode, long amountCents, string fingerprint, Principal principal, Actor actor)
    {
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 100) throw new ValidationException("Identificativo del pagamento POS non valido.");
        var config = Settings(siteCode);
        if (!config.Enabled) throw new ValidationException("POS non abilitato per questa sede.");
        if (!TryLock(config.Endpoint)) throw new ConcurrencyException("POS occupato: attendi la conclusione dell'operazione in corso.");
        try
        {
            string now = Iso.Now(_clock);
            var row = _db.InTransaction((c, t) =>
            {
                var existing = c.QuerySingleOrDefault<PosPaymentRow>("SELECT * FROM pos_payments WHERE id = @requestId", new { requestId }, t);
                if (existing is not null && existing.Fingerprint != fingerprint)
                    throw new ValidationException("Identificativo già usato per un altro pagamento POS.");
                // Only a request that may still be sent needs the terminal free of unresolved ones.
                if ((existing is null || existing.Status is "new" or "not_sent") &&
                    c.ExecuteScalar<long>("SELECT COUNT(*) FROM pos_payments WHERE endpoint = @endpoint AND status IN ('pending','uncertain') AND id <> @requestId", new { endpoint = config.Endpoint, requestId }, t) > 0)
                    throw new ConcurrencyException("POS con esito incerto: risolvi prima l'operazione in sospeso.");
                if (existing is not null)
                {
                    if (existing.Status is "new" or "not_sent")
                        c.Execute("UPDATE pos_payments SET endpoint = @endpoint WHERE id = @requestId", new { endpoint = config.Endpoint, requestId }, t);
                    return c.QuerySingle<PosPaymentRow>("SELECT * FROM pos_payments WHERE id = @requestId", new { requestId }, t);
                }
                c.Execute("INSERT INTO pos_payments(id, site_code, operator_id, amount_cents, fingerprint, endpoint, status, created_at, updated_at) VALUES (@requestId, @siteCode, @op, @amountCents, @fingerprint, @endpoint, 'new', @now, @now)",
                    new { requestId, siteCode, op = principal.OperatorId, amountCents, fingerprint, endpoint = config.Endpoint, now }, t);
                StoreHelpers.Audit(c, t, actor, now, "create", "pos_payment", requestId, null, new { siteCode, amountCents });
                return c.QuerySingle<PosPaymentRow>("SELECT * FROM pos_payments WHERE id = @requestId", new { requestId }, t);
            });
            return new Lease(row, config, config.Endpoint);
        }
        catch
        {
            Unlock(config.Endpoint);
            throw;
        }
    }

    /// <summary>Marks the request as sent to the terminal; only a request never sent may go.</summary>
    public void MarkPending(string requestId, long amountCents) => _db.InTransaction((c, t) =>
    {
        if (c.Execute("UPDATE pos_payments SET status = 'pending', amount_cents = @amountCents, updated_at = @now WHERE id = @requestId AND status IN ('new','not_sent')",
                new { requestId, amountCents, now = Iso.Now(_clock) }, t) != 1)
            throw new ConcurrencyException("Operazione POS già trasmessa: nessun reinvio consentito.");
    });

    /// <summary>
    /// Stores the terminal's answer while the payment is pending; the first answer wins, so the
    /// repeat after the exchange changes nothing. A state other than approved or declined is uncertain.
    /// </summary>
    public void RecordResult(string requestId, PosResultDto result) => _db.InTransaction((c, t) =>
        c.Execute("UPDATE pos_payments SET status = @status, result_json = @json, updated_at = @now WHERE id = @requestId AND status = 'pending'",
            new { requestId, status = result.State is "approved" or "declined" ? result.State : "uncertain", json = Json.Serialize(result), now = Iso.Now(_clock) }, t));

    /// <summary>
    /// A pending payment becomes uncertain when the request may have reached the terminal, or
    /// not_sent when it surely did not; an answer already recorded stays. Returns the status.
    /// </summary>
    public string MarkTransportFailure(string requestId, bool sent) => _db.InTransaction((c, t) =>
    {
        c.Execute("UPDATE pos_payments SET status = @status, updated_at = @now WHERE id = @requestId AND status = 'pending'",
            new { requestId, status = sent ? "uncertain" : "not_sent", now = Iso.Now(_clock) }, t);
        return c.ExecuteScalar<string>("SELECT status FROM pos_payments WHERE id = @requestId", new { requestId }, t)!;
    });

    /// <summary>Payments left pending by a previous run become uncertain; returns how many.</summary>
    public int RecoverAfterRestart() => _db.InTransaction((c, t) =>
        c.Execute("UPDATE pos_payments SET status = 'uncertain', updated_at = @now WHERE status = 'pending'", new { now = Iso.Now(_clock) }, t));

    public PosPaymentDto Payment(string requestId, Principal principal) => _db.Read(c =>
    {
        var row = c.QuerySingleOrDefault<PosPaymentRow>("SELECT * FROM pos_payments WHERE id = @requestId", new { requestId })
            ?? throw new NotFoundException("Pagamento POS non trovato.");
        principal.RequireSite(row.SiteCode);
        return ToDto(row);
    });

    public IReadOnlyList<PosPaymentDto> Payments(string siteCode, Principal principal, int limit)
    {
        principal.RequireSite(siteCode);
        return _db.Read(c => c.Query<PosPaymentRow>("SELECT * FROM pos_payments WHERE site_code = @siteCode ORDER BY created_at DESC, id LIMIT @limit", new { siteCode, limit })
            .Select(ToDto).ToList());
    }

    /// <summary>
    /// Closes by hand a pending or uncertain payment not linked to a sale, after checking the
    /// terminal: approved (only when Confirmed) or not approved (declined, timeout, aborted).
    /// </summary>
    public void Resolve(string requestId, PosResolveRequest r, Principal principal, Actor actor)
    {
        if (!principal.IsAdmin) throw new ForbiddenException("Solo l'amministratore può riconciliare un pagamento POS.");
        if (r.Outcome is not ("approved" or "declined" or "timeout" or "aborted")) throw new ValidationException("Esito non valido.");
        if (r.Outcome == "approved" && !r.Confirmed) throw new ValidationException("Conferma che il pagamento risulta addebitato sul terminale.");
        string evidence = PortalText.Clean(r.Evidence, 500);
        if (evidence.Length < 10) throw new ValidationException("Indica come hai verificato l'esito: almeno 10 caratteri.");
        string now = Iso.Now(_clock);
        _db.InTransaction((c, t) =>
        {
            var row = c.QuerySingleOrDefault<PosPaymentRow>("SELECT * FROM pos_payments WHERE id = @requestId", new { requestId }, t)
                ?? throw new NotFoundException("Pagamento POS non trovato.");
            principal.RequireSite(row.SiteCode);
            if (row.Status is not ("pending" or "uncertain") || row.SaleId is not null)
                throw new ConcurrencyException("Solo un pagamento in attesa o incerto può essere riconciliato.");
            // A pending payment whose terminal is still locked is being exchanged right now.
            if (row.Endpoint is not null && IsLocked(row.Endpoint)) throw new ConcurrencyException("Scambio con il POS in corso: attendi l'esito.");
            string status = r.Outcome == "approved" ? "approved" : "declined";
            string note = r.Outcome + ": " + evidence + (string.IsNullOrWhiteSpace(r.Stan) ? "" : " (STAN " + PortalText.Clean(r.Stan, 20) + ")");
            c.Execute("UPDATE pos_payments SET status = @status, resolution_note = @note, updated_at = @now WHERE id = @requestId",
                new { requestId, status, note, now }, t);
            StoreHelpers.Audit(c, t, actor, now, "resolve", "pos_payment", requestId, new { row.Status }, new { status, note });
        });
    }

    /// <summary>An approved payment is linked once; a second link, or a payment not approved, is refused.</summary>
    public void Link(string requestId, long saleId) => _db.InTransaction((c, t) =>
    {
        if (c.Execute("UPDATE pos_payments SET sale_id = @saleId, updated_at = @now WHERE id = @requestId AND status = 'approved' AND sale_id IS NULL",
                new { saleId, requestId, now = Iso.Now(_clock) }, t) == 0)
            throw new ConcurrencyException("Pagamento POS non approvato o già collegato a un incasso.");
    });

    /// <summary>Closes an attempt of this site that never reached the terminal.</summary>
    public void Abandon(string requestId, string siteCode, Principal principal)
    {
        principal.RequireSite(siteCode);
        _db.InTransaction((c, t) =>
        {
            var row = c.QuerySingleOrDefault<PosPaymentRow>("SELECT * FROM pos_payments WHERE id = @requestId AND site_code = @siteCode", new { requestId, siteCode }, t)
                ?? throw new NotFoundException("Pagamento POS non trovato.");
            if (row.Status is not ("new" or "not_sent") || (row.Endpoint is not null && IsLocked(row.Endpoint)))
                throw new ConcurrencyException("Solo un tentativo mai inviato al POS può essere chiuso.");
            c.Execute("UPDATE pos_payments SET status = 'abandoned', updated_at = @now WHERE id = @requestId", new { requestId, now = Iso.Now(_clock) }, t);
        });
    }

    private static PosSettingsDto ToDto(Config s) => new(s.SiteCode, s.Enabled, s.Host, s.Port, s.TerminalId, s.CashRegisterId, s.LrcMode, s.Verified);

    /// <summary>Closed means nothing more can happen: declined, abandoned, or linked to a sale.</summary>
    private static PosPaymentDto ToDto(PosPaymentRow r) => new(r.Id, r.SiteCode, r.OperatorId, r.AmountCents, r.Status,
        r.ResultJson is null ? null : Json.Deserialize<PosResultDto>(r.ResultJson), r.SaleId,
        r.Status is "declined" or "abandoned" || r.SaleId is not null, r.ResolutionNote, r.CreatedAt, r.UpdatedAt);
}
