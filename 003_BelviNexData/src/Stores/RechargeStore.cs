/*
 * Keeps recharge sessions, their receipts and Kolme orders in SQLite, and moves each of them
 * through its states inside database transactions. Sessions have three transports: "connector"
 * sessions are queued for a PC agent that claims them by polling NextForAgent, "native" sessions
 * open at once for the operator, and "direct" sessions are created together with a Kolme order
 * that shares their ID. Receipts reach Import through ImportFromConnector, ImportFromNative or
 * OrderReceipt, and each of these checks ownership first. Once stored, receipts go through print
 * claiming, outcome recording, reset and sale linking. Orders go from prepared to uncertain on
 * dispatch, then to received or to a closed state set by hand.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>
/// Every timestamp comes from the injected clock: expires_at is kept as Unix milliseconds through
/// NowMs, while created_at and audit times are strings from Iso.Now.
/// </summary>
public sealed class RechargeStore(SqliteDatabase db, IClock clock)
{
    /// <summary>Una sessione aperta vale mezz'ora.</summary>
    public const int SessionMinutes = 30;

    /// <summary>
    /// Accepts versions whose minor part is 15 to 99 and is followed by a dot, so "1.15.0" and
    /// "1.42.3" match, while "1.9.3", "1.100.0" and "2.0.0" do not.
    /// </summary>
    private static readonly Regex ExtensionVersion = new(@"^1\.(?:1[5-9]|[2-9]\d)\.", RegexOptions.Compiled);

    /// <summary>
    /// Expiry arithmetic uses this value, so a new session gets NowMs + 30 * 60_000, which is
    /// 1,800,000 ms ahead.
    /// </summary>
    private long NowMs => clock.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Marks queued or open sessions as expired once expires_at is past, but leaves direct sessions
    /// untouched, because orders keep their session alive. It runs in the caller's transaction, so
    /// the checks that follow see the sessions already expired.
    /// </summary>
    private void Expire(System.Data.IDbConnection c, System.Data.IDbTransaction t)
        => c.Execute("UPDATE recharge_sessions SET status = 'expired' WHERE transport <> 'direct' AND status IN ('queued','open') AND expires_at < @now",
            new { now = NowMs }, t);

    public RechargeOverviewDto Overview(string siteCode, Principal principal, LegacyConnectorStore connectors)
    {
        // The site check runs before any database work, so a caller from another site touches
        // nothing.
        principal.RequireSite(siteCode);
        // Expiry runs in its own transaction first, so the live list read below leaves out
        // sessions that have already timed out.
        db.InTransaction(Expire);
        // Agents with a null or too-old version are left out of the list offered to the operator.
        var agents = connectors.OnlineAgents(siteCode, version => version is not null && ExtensionVersion.IsMatch(version));
        return db.Read(c =>
        {
            // Only the caller's own queued or open sessions are listed, newest first.
            var live = c.Query<SessionRow>("SELECT * FROM recharge_sessions WHERE site_code = @siteCode AND created_by = @op AND status IN ('queued','open') ORDER BY created_at DESC",
                    new { siteCode, op = principal.OperatorId }).Select(ToDto).ToList();
            // Receipts are not filtered by operator: the whole site's latest 100 come back,
            // ordered by descending id.
            var receipts = c.Query<ReceiptRow>("SELECT * FROM recharge_receipts WHERE site_code = @siteCode ORDER BY id DESC LIMIT 100", new { siteCode })
                .Select(ToDto).ToList();
            return new RechargeOverviewDto(agents, live, receipts);
        });
    }

    /// <summary>Accoda una sessione per il connettore del PC scelto, collegato alla sede.</summary>
    public RechargeSessionDto OpenConnectorSession(RechargeSessionRequest r, Principal principal, Actor actor)
    {
        // When the request gives no site, the caller's own site is used, and the permission and
        // site checks below then apply to it.
        var siteCode = r.SiteCode ?? principal.SiteCode;
        principal.Require(Permission.SalesCreate); principal.RequireSite(siteCode);
        // RequireSite alone is not enough here: the code must also be one of the known site codes.
        if (!SiteCodes.All.Contains(siteCode)) throw new ValidationException("Sede non valida.");
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            Expire(c, t);
            // The agent must belong to the chosen site and must have been seen within the last
            // LegacyConnectorStore.OnlineSeconds seconds.
            var agent = c.QuerySingleOrDefault<AgentRow>(
                "SELECT * FROM legacy_connector_agents WHERE agent_id = @agentId AND site_code = @siteCode AND last_seen >= @since",
                new { agentId = r.AgentId, siteCode, since = Iso.Format(clock.UtcNow.AddSeconds(-LegacyConnectorStore.OnlineSeconds)) }, t);
            // A missing, stale, versionless or too-old agent all get the same error.
            if (agent?.Version is null || !ExtensionVersion.IsMatch(agent.Version))
                throw new ConcurrencyException("Serve il connettore 1.15.0 o successivo, collegato alla sede selezionata.");
            // At most one live session per agent, counted across every operator and site, not just
            // the caller's.
            var busy = c.ExecuteScalar<long>("SELECT COUNT(*) FROM recharge_sessions WHERE agent_id = @agentId AND status IN ('queued','open')", new { agentId = r.AgentId }, t);
            if (busy > 0) throw new ConcurrencyException("Questo PC ha già una sessione aperta. Riprendila o chiudila prima.");
            var id = Guid.NewGuid().ToString();
            // Connector sessions start as queued and only become open when the agent claims them
            // in NextForAgent.
            c.Execute("INSERT INTO recharge_sessions(id, site_code, agent_id, created_by, status, transport, expires_at, created_at) VALUES (@id, @siteCode, @agentId, @op, 'queued', 'connector', @expires, @now)",
                new { id, siteCode, agentId = r.AgentId, op = principal.OperatorId, expires = NowMs + SessionMinutes * 60_000L, now }, t);
            StoreHelpers.Audit(c, t, actor, now, "open", "kolme_recharge", id, null, new { siteCode, r.AgentId });
            // The inserted row is read back, so the returned DTO holds the stored values.
            return ToDto(c.QuerySingle<SessionRow>("SELECT * FROM recharge_sessions WHERE id = @id", new { id }, t));
        });
    }

    /// <summary>Apre, o riprende se già aperta, la sessione nativa dell'operatore.</summary>
    public RechargeSessionDto OpenNativeSession(string siteCode, Principal principal, Actor actor)
    {
        // Native sessions take the same permission and site checks as connector sessions, but the
        // site code is not checked against SiteCodes.All.
        principal.Require(Permission.SalesCreate); principal.RequireSite(siteCode);
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            Expire(c, t);
            // An open native session of this operator at this site is resumed, not duplicated.
            // Expire has already run, so a timed-out one is no longer found.
            var live = c.QueryFirstOrDefault<SessionRow>(
                "SELECT * FROM recharge_sessions WHERE transport = 'native' AND created_by = @op AND site_code = @siteCode AND status = 'open'",
                new { op = principal.OperatorId, siteCode }, t);
            // A resumed session keeps its original expires_at, so resuming does not extend it.
            if (live is not null) return ToDto(live);
            var id = Guid.NewGuid().ToString();
            // Native sessions start as open because no agent polls for them, and their agent_id is
            // "native:" followed by the operator id.
            c.Execute("INSERT INTO recharge_sessions(id, site_code, agent_id, created_by, status, transport, expires_at, created_at) VALUES (@id, @siteCode, @agentId, @op, 'open', 'native', @expires, @now)",
                new { id, siteCode, agentId = "native:" + principal.OperatorId, op = principal.OperatorId, expires = NowMs + SessionMinutes * 60_000L, now }, t);
            StoreHelpers.Audit(c, t, actor, now, "open", "kolme_native", id, null, new { siteCode });
            return ToDto(c.QuerySingle<SessionRow>("SELECT * FROM recharge_sessions WHERE id = @id", new { id }, t));
        });
    }

    public (RechargeSessionDto Session, RechargeReceiptDto? Receipt)? Session(string id, Principal principal)
    {
        // The row is read before any authorization, so an unknown id returns null before any site
        // check.
        var s = db.Read(c => c.QuerySingleOrDefault<SessionRow>("SELECT * FROM recharge_sessions WHERE id = @id", new { id }));
        if (s is null) return null;
        // A session from another site fails through RequireSite, not through a null return.
        principal.RequireSite(s.SiteCode);
        // Un altro operatore non vede la sessione di chi l'ha aperta: assenza opaca.
        if (s.CreatedBy != principal.OperatorId && !principal.IsAdmin) return null;
        // The receipt lookup is keyed by session_id, and QuerySingleOrDefault expects at most one
        // receipt per session.
        var r = db.Read(c => c.QuerySingleOrDefault<ReceiptRow>("SELECT * FROM recharge_receipts WHERE session_id = @id", new { id }));
        return (ToDto(s), r is null ? null : ToDto(r));
    }

    public void SessionAction(string id, string action, Principal principal) => db.InTransaction((c, t) =>
    {
        // Missing sessions and sessions owned by someone else throw the same NotFoundException, so
        // the caller cannot tell them apart.
        var s = c.QuerySingleOrDefault<SessionRow>("SELECT * FROM recharge_sessions WHERE id = @id", new { id }, t) ?? throw new NotFoundException("Sessione non trovata.");
        principal.RequireSite(s.SiteCode);
        if (s.CreatedBy != principal.OperatorId && !principal.IsAdmin) throw new NotFoundException("Sessione non trovata.");
        // Only "cancel" and "reopen" are accepted, and only on queued or open sessions. Expired,
        // received and cancelled sessions cannot be changed here.
        if (action is not ("cancel" or "reopen") || s.Status is not ("queued" or "open"))
            throw new ConcurrencyException("Sessione non modificabile.");
        // Reopen resets a session to the starting state of its transport: an open connector
        // session goes back to queued, so its agent claims it again on its next poll. Native
        // sessions stay open, and any other transport becomes queued. expires_at is not touched.
        var status = action == "cancel" ? "cancelled" : s.Transport == "native" ? "open" : "queued";
        c.Execute("UPDATE recharge_sessions SET status = @status WHERE id = @id", new { status, id }, t);
    });

    /// <summary>Polling del connettore Kolme: restituisce la prossima sessione in coda della sua sede.</summary>
    public RechargeSessionDto? NextForAgent(string agentId) => db.InTransaction((c, t) =>
    {
        // Expiry runs first, so an agent is never handed a session whose time is already up.
        Expire(c, t);
        // An agent that has never registered gets Forbidden rather than an empty result.
        var agent = c.QuerySingleOrDefault<AgentRow>("SELECT * FROM legacy_connector_agents WHERE agent_id = @agentId", new { agentId }, t)
            ?? throw new ForbiddenException("PC non registrato.");
        // Only the oldest queued connector session for this agent at the agent's current site is
        // taken, so an agent that has moved to another site does not pick up sessions queued at
        // its old site.
        var s = c.QueryFirstOrDefault<SessionRow>(
            "SELECT * FROM recharge_sessions WHERE transport = 'connector' AND agent_id = @agentId AND site_code = @siteCode AND status = 'queued' ORDER BY created_at LIMIT 1",
            new { agentId, siteCode = agent.SiteCode }, t);
        if (s is null) return null;
        // Moving the session to open inside the transaction claims it, so the next poll does not
        // return it again. The DTO is patched with the new status instead of being read again.
        c.Execute("UPDATE recharge_sessions SET status = 'open' WHERE id = @id", new { id = s.Id }, t);
        return ToDto(s) with { Status = "open" };
    });

    /// <summary>
    /// The status codes follow HTTP: 200 for a receipt read again, 201 for a new receipt, 403 for a
    /// foreign session, 404 for an unknown order, and 409 for a state conflict.
    /// </summary>
    public sealed record ImportOutcome(int StatusCode, long? ReceiptId, bool Duplicate, string? Error);

    /// <summary>Ricevuta verificata dal connettore: idempotente per l'ID, sede e agente dalla sessione aperta.</summary>
    public ImportOutcome ImportFromConnector(string sessionId, string agentId, VerifiedReceipt receipt)
        => db.InTransaction((c, t) =>
        {
            // Expiry runs before the session is loaded, so an out-of-time connector session
            // reaches Import as expired.
            Expire(c, t);
            var s = c.QuerySingleOrDefault<SessionRow>("SELECT * FROM recharge_sessions WHERE id = @id", new { id = sessionId }, t);
            // An unknown session, another transport or another agent all get the same 403.
            if (s is null || s.Transport != "connector" || s.AgentId != agentId)
                return new ImportOutcome(403, null, false, "Sessione ricarica non autorizzata.");
            // La sede del connettore può cambiare tra apertura e arrivo: in quel caso la ricevuta è rifiutata.
            var agent = c.QuerySingleOrDefault<AgentRow>("SELECT * FROM legacy_connector_agents WHERE agent_id = @agentId", new { agentId }, t);
            // If the agent row is missing, its SiteCode is null and fails the comparison, which
            // gives the same 403.
            if (agent?.SiteCode != s.SiteCode) return new ImportOutcome(403, null, false, "Sede del connettore cambiata. Avvia una nuova sessione.");
            return Import(c, t, s, receipt);
        });

    /// <summary>Ricevuta verificata per la sessione Kolme aperta nell'interfaccia nativa dell'operatore.</summary>
    public ImportOutcome ImportFromNative(string sessionId, VerifiedReceipt receipt, Principal principal)
        => db.InTransaction((c, t) =>
        {
            // This path does not call Expire, so a timed-out native session is rejected by the
            // ExpiresAt check inside Import instead.
            var s = c.QuerySingleOrDefault<SessionRow>("SELECT * FROM recharge_sessions WHERE id = @id", new { id = sessionId }, t);
            // Only the session's creator may import. Unlike Session, admins get no override here.
            if (s is null || s.Transport != "native" || s.CreatedBy != principal.OperatorId)
                return new ImportOutcome(403, null, false, "Sessione Kolme interna non autorizzata.");
            principal.RequireSite(s.SiteCode);
            return Import(c, t, s, receipt);
        });

    /// <summary>
    /// The order of the checks matters. Reading the same receipt again comes first, so replaying a
    /// receipt after the session is received still returns 200. Next come the status and expiry
    /// checks, then global uniqueness of the external ID, and finally the insert.
    /// </summary>
    private ImportOutcome Import(System.Data.IDbConnection c, System.Data.IDbTransaction t, SessionRow s, VerifiedReceipt receipt)
    {
        // The receipt already stored for this session, if any, is looked up first. A different
        // external ID on an already received session falls through to the 409 below.
        var existing = c.QuerySingleOrDefault<ReceiptRow>("SELECT * FROM recharge_receipts WHERE session_id = @id", new { id = s.Id }, t);
        // La rilettura della stessa ricevuta, anche a sessione finita, restituisce quella già acquisita.
        if (existing is not null && existing.ExternalId == receipt.ExternalId)
            return new ImportOutcome(200, existing.Id, true, null);
        // Direct sessions skip the time check, so an order's receipt can arrive after the 30
        // minutes.
        if (s.Status != "open" || (s.Transport != "direct" && s.ExpiresAt < NowMs))
            return new ImportOutcome(409, null, false, "Sessione chiusa o scaduta. Riapri Ricarica nell'app.");
        // An external ID already stored under any session is rejected, so one Kolme receipt cannot
        // be imported twice.
        if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM recharge_receipts WHERE external_id = @ExternalId", new { receipt.ExternalId }, t) > 0)
            return new ImportOutcome(409, null, false, "Questa ricarica è già acquisita. Aprila dallo storico BELVINEX.");
        // last_insert_rowid() runs in the same command and transaction, so it returns this
        // insert's row id.
        var id = c.ExecuteScalar<long>(
            "INSERT INTO recharge_receipts(external_id, session_id, site_code, agent_id, phone, description, amount_cents, receipt_text, source_url, created_at) " +
            "VALUES (@ExternalId, @sessionId, @siteCode, @agentId, @Phone, @Description, @AmountCents, @ReceiptText, @SourceUrl, @now); SELECT last_insert_rowid();",
            new { receipt.ExternalId, sessionId = s.Id, siteCode = s.SiteCode, agentId = s.AgentId, receipt.Phone, receipt.Description, receipt.AmountCents, receipt.ReceiptText, receipt.SourceUrl, now = Iso.Now(clock) }, t);
        // Once received, the session fails the open-status check for any further receipt with a
        // different external ID.
        c.Execute("UPDATE recharge_sessions SET status = 'received' WHERE id = @id", new { id = s.Id }, t);
        return new ImportOutcome(201, id, false, null);
    }

    public RechargeReceiptDto? Receipt(long id, Principal principal)
    {
        // The receipt is read before the site check, so an unknown id returns null without
        // checking the site.
        var r = db.Read(c => c.QuerySingleOrDefault<ReceiptRow>("SELECT * FROM recharge_receipts WHERE id = @id", new { id }));
        if (r is null) return null;
        // Receipts from another site fail through RequireSite instead of returning null.
        principal.RequireSite(r.SiteCode);
        return ToDto(r);
    }

    /// <summary>Prenota la stampa in modo esclusivo: nessuna stampa si apre due volte.</summary>
    public bool ClaimPrint(long receiptId) => db.InTransaction((c, t) =>
        c.Execute("UPDATE recharge_receipts SET print_status = 'printing', print_message = 'Stampa in corso' WHERE id = @id AND print_status IN ('ready','error')",
            new { id = receiptId }, t) == 1);

    public void PrintOutcome(long receiptId, string status, string? message)
    {
        // Only these three final statuses are accepted. "ready" and "printing" are set only by
        // ResetPrint and ClaimPrint.
        if (status is not ("printed" or "uncertain" or "error")) throw new ArgumentOutOfRangeException(nameof(status));
        // printed_at is set only for "printed" and otherwise keeps its previous value. The message
        // passes through PortalText.Clean with a limit argument of 500.
        db.InTransaction((c, t) => c.Execute("UPDATE recharge_receipts SET print_status = @status, print_message = @message, printed_at = CASE WHEN @status = 'printed' THEN @now ELSE printed_at END WHERE id = @id",
            new { id = receiptId, status, message = PortalText.Clean(message, 500), now = Iso.Now(clock) }, t));
    }

    /// <summary>Dopo il controllo fisico della cassa una stampa troncata può riaprire un nuovo tentativo.</summary>
    public RechargeReceiptDto? ResetPrint(long receiptId, string? confirmation, Principal principal, Actor actor)
    {
        // The exact confirmation token is required before the database is touched, so a missing or
        // mistyped token changes nothing.
        if (confirmation != "STAMPA_INCOMPLETA_VERIFICATA")
            throw new ValidationException("Conferma il controllo della stampa incompleta e la chiusura del documento sulla cassa.");
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            // A missing receipt throws NotFound before the site check runs.
            var r = c.QuerySingleOrDefault<ReceiptRow>("SELECT * FROM recharge_receipts WHERE id = @id", new { id = receiptId }, t)
                ?? throw new NotFoundException("Ricevuta non trovata.");
            principal.RequireSite(r.SiteCode);
            // Only uncertain or printed receipts can go back to ready, and printed_at is cleared.
            // Printing, ready and error receipts match no row and throw. Error receipts can
            // already be claimed again by ClaimPrint.
            if (c.Execute("UPDATE recharge_receipts SET print_status = 'ready', print_message = 'Stampa incompleta verificata dall''operatore. Ricevuta pronta per un nuovo tentativo.', printed_at = NULL WHERE id = @id AND print_status IN ('uncertain','printed')",
                    new { id = receiptId }, t) == 0)
                throw new ConcurrencyException("Stampa in corso o già disponibile.");
            // The audit entry records the receipt's external ID with the reset.
            StoreHelpers.Audit(c, t, actor, now, "reset-incomplete-print", "kolme_receipt", receiptId, null, new { r.ExternalId });
            return ToDto(c.QuerySingle<ReceiptRow>("SELECT * FROM recharge_receipts WHERE id = @id", new { id = receiptId }, t));
        });
    }

    /// <summary>Collega la ricevuta a un incasso, una sola volta.</summary>
    public void LinkSale(long receiptId, long saleId) => db.InTransaction((c, t) =>
    {
        // The conditional update links a sale only once. It also matches zero rows when no receipt
        // has this id, and that case throws the same exception.
        if (c.Execute("UPDATE recharge_receipts SET sale_id = @saleId WHERE id = @id AND sale_id IS NULL",
                new { saleId, id = receiptId }, t) == 0)
            throw new ConcurrencyException("Ricevuta già collegata a un incasso.");
    });

    /// <summary>Operazioni dell'operatore pronte all'invio o da verificare.</summary>
    public IReadOnlyList<KolmeOrderDto> Orders(string siteCode, Principal principal)
    {
        // The site check runs before the query, which is limited to the caller's own prepared or
        // uncertain orders.
        principal.RequireSite(siteCode);
        // Orders are listed newest first by created_at.
        return db.Read(c => c.Query<OrderRow>("SELECT * FROM kolme_orders WHERE created_by = @op AND site_code = @siteCode AND status IN ('prepared','uncertain') ORDER BY created_at DESC",
                new { op = principal.OperatorId, siteCode })
            .Select(ToDto).ToList());
    }

    public KolmeOrderDto CreateOrder(KolmeOrderRequest r, Principal principal, Actor actor)
    {
        // As with connector sessions, the site falls back to the caller's own site, then must pass
        // the permission, site and known-site checks.
        var siteCode = r.SiteCode ?? principal.SiteCode;
        principal.Require(Permission.SalesCreate); principal.RequireSite(siteCode);
        if (!SiteCodes.All.Contains(siteCode)) throw new ValidationException("Sede non valida.");
        // The phone must be "3" followed by nine digits, so "3401234567" passes. Operator, size
        // and baseline ids must be 1 to 18 digits, the amount must be 1 to 100,000 cents, and the
        // description must be non-blank with at most 250 characters before trimming.
        if (!Regex.IsMatch(r.Phone ?? "", "^3\\d{9}$") || !Regex.IsMatch(r.OperatorId ?? "", @"^\d{1,18}$") ||
            !Regex.IsMatch(r.SizeId ?? "", @"^\d{1,18}$") || !Regex.IsMatch(r.BaselineId ?? "", @"^\d{1,18}$") ||
            r.AmountCents is < 1 or > 100_000 || string.IsNullOrWhiteSpace(r.Description) || r.Description.Length > 250)
            throw new ValidationException("Dati ricarica non validi. Aggiorna il catalogo Kolme.");
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            // Un numero con operazione aperta non riceve un secondo invio.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM kolme_orders WHERE phone = @phone AND status IN ('prepared','uncertain')", new { phone = r.Phone }, t) > 0)
                throw new ConcurrencyException("Questo numero ha una ricarica da verificare. Recupera prima l'esito: non inviare un duplicato.");
            // One GUID serves as both the order id and its session id, and OrderReceipt relies on
            // this to find the session.
            var id = Guid.NewGuid().ToString();
            // The trimmed description is stored, and OrderReceipt compares the receipt's
            // description with exactly this value.
            c.Execute("INSERT INTO kolme_orders(id, created_by, site_code, phone, operator_id, size_id, description, amount_cents, baseline_id, created_at) VALUES (@id, @op, @siteCode, @Phone, @OperatorId, @SizeId, @Description, @AmountCents, @BaselineId, @now)",
                new { id, op = principal.OperatorId, siteCode, r.Phone, r.OperatorId, r.SizeId, Description = r.Description.Trim(), r.AmountCents, r.BaselineId, now }, t);
            // La sessione ha lo stesso ID dell'operazione e consente l'acquisizione della ricevuta.
            c.Execute("INSERT INTO recharge_sessions(id, site_code, agent_id, created_by, status, transport, expires_at, created_at) VALUES (@id, @siteCode, @agentId, @op, 'open', 'direct', @expires, @now)",
                new { id, siteCode, agentId = "native:" + principal.OperatorId, op = principal.OperatorId, expires = NowMs + SessionMinutes * 60_000L, now }, t);
            // The audit entry records the site and amount under the "prepare" action.
            StoreHelpers.Audit(c, t, actor, now, "prepare", "kolme_order", id, null, new { siteCode, r.AmountCents });
            // The stored order row is read back and returned.
            return ToDto(c.QuerySingle<OrderRow>("SELECT * FROM kolme_orders WHERE id = @id", new { id }, t));
        });
    }

    public KolmeOrderDto OrderAction(string id, string action, string? confirmation, Principal principal, Actor actor)
    {
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            // A missing order and one created by someone else throw the same NotFound, and there
            // is no admin override.
            var o = c.QuerySingleOrDefault<OrderRow>("SELECT * FROM kolme_orders WHERE id = @id", new { id }, t) ?? throw new NotFoundException("Operazione non trovata.");
            if (o.CreatedBy != principal.OperatorId) throw new NotFoundException("Operazione non trovata.");
            // The site check comes after the ownership check.
            principal.RequireSite(o.SiteCode);
            switch (action)
            {
                // "not-sent" is accepted only after a dispatch. It closes the order and cancels
                // its session, which shares the same id.
                case "not-sent":
                    if (o.Status != "uncertain") throw new ConcurrencyException("Stato non modificabile.");
                    c.Execute("UPDATE kolme_orders SET status = 'not_sent' WHERE id = @id", new { id }, t);
                    c.Execute("UPDATE recharge_sessions SET status = 'cancelled' WHERE id = @id", new { id }, t);
                    break;
                // Setting an uncertain order to "resolved_not_executed" also requires the exact
                // manual confirmation token.
                case "resolve-none":
                    if (o.Status != "uncertain" || confirmation != "VERIFICATA_NON_ESEGUITA")
                        throw new ConcurrencyException("Conferma manuale della verifica necessaria.");
                    c.Execute("UPDATE kolme_orders SET status = 'resolved_not_executed' WHERE id = @id", new { id }, t);
                    c.Execute("UPDATE recharge_sessions SET status = 'cancelled' WHERE id = @id", new { id }, t);
                    StoreHelpers.Audit(c, t, actor, now, "manual-reconcile", "kolme_order", id, null, new { outcome = "Operatore conferma verifica: ricarica non eseguita" });
                    // Only this resolution writes an audit entry among the order actions.
                    break;
                // Cancel is allowed only before dispatch. An uncertain order must be settled
                // through "not-sent" or "resolve-none".
                case "cancel":
                    if (o.Status != "prepared") throw new ConcurrencyException("Invio già richiesto. Verifica l'esito Kolme.");
                    c.Execute("UPDATE kolme_orders SET status = 'cancelled' WHERE id = @id", new { id }, t);
                    c.Execute("UPDATE recharge_sessions SET status = 'cancelled' WHERE id = @id", new { id }, t);
                    break;
                // The conditional update moves the order from prepared to uncertain in one step,
                // so a second dispatch matches no row and throws. No action returns an order to
                // prepared.
                case "dispatch": // mai riarmabile
                    if (c.Execute("UPDATE kolme_orders SET status = 'uncertain' WHERE id = @id AND status = 'prepared'", new { id }, t) == 0)
                        throw new ConcurrencyException("Invio già richiesto: nessun secondo tentativo consentito. Verifica l'esito.");
                    break;
                // Any other action name is rejected before anything is written.
                default: throw new ValidationException("Azione non valida.");
            }
            // The order is read again, so its updated status is returned.
            return ToDto(c.QuerySingle<OrderRow>("SELECT * FROM kolme_orders WHERE id = @id", new { id }, t));
        });
    }

    /// <summary>Collega a un'operazione inviata la ricevuta corrispondente.</summary>
    public ImportOutcome OrderReceipt(string id, VerifiedReceipt receipt, Principal principal) => db.InTransaction((c, t) =>
    {
        // A missing order and one owned by someone else both give the same 404 outcome.
        var o = c.QuerySingleOrDefault<OrderRow>("SELECT * FROM kolme_orders WHERE id = @id", new { id }, t);
        if (o is null || o.CreatedBy != principal.OperatorId) return new ImportOutcome(404, null, false, "Operazione non trovata.");
        // A foreign site fails through RequireSite instead of an outcome code.
        principal.RequireSite(o.SiteCode);
        // Receipts are taken only after dispatch. "received" is allowed so that replaying the same
        // receipt reaches the 200 path in Import.
        if (o.Status is not ("uncertain" or "received")) return new ImportOutcome(409, null, false, "Operazione non inviata.");
        // Phone, description and amount must match exactly, and the external ID must be
        // numerically greater than the baseline: with baseline "1000", "1001" passes while "1000"
        // and "999" fail. A non-numeric ID makes BigInteger.Parse throw.
        if (receipt.Phone != o.Phone || receipt.Description != o.Description || receipt.AmountCents != o.AmountCents ||
            BigInteger.Parse(receipt.ExternalId) <= BigInteger.Parse(o.BaselineId))
            return new ImportOutcome(409, null, false, "Ricevuta non corrispondente alla ricarica richiesta.");
        // La sessione è quella dell'operazione, con lo stesso ID.
        var s = c.QuerySingle<SessionRow>("SELECT * FROM recharge_sessions WHERE id = @id", new { id }, t);
        // The order's session is direct, so Import applies no expiry check to it.
        var result = Import(c, t, s, receipt);
        // Only a 200 or 201 outcome with a receipt id marks the order received. A replay writes
        // the same values again.
        if (result.StatusCode < 300 && result.ReceiptId is { } rid)
            c.Execute("UPDATE kolme_orders SET status = 'received', receipt_id = @receiptId WHERE id = @id", new { receiptId = rid, id }, t);
        return result;
    });

    /// <summary>
    /// Copies every session column into the DTO.
    /// </summary>
    private static RechargeSessionDto ToDto(SessionRow s) => new(s.Id, s.SiteCode, s.AgentId, s.CreatedBy, s.Status, s.Transport, s.ExpiresAt, s.CreatedAt);
    /// <summary>
    /// Copies a receipt row into its DTO. The row's AgentId is not part of it.
    /// </summary>
    private static RechargeReceiptDto ToDto(ReceiptRow r) => new(r.Id, r.ExternalId, r.SessionId, r.SiteCode, r.Phone, r.Description, r.AmountCents, r.ReceiptText, r.SourceUrl, r.PrintStatus, r.PrintMessage, r.PrintedAt, r.SaleId, r.CreatedAt);
    /// <summary>
    /// Copies an order row into its DTO. CreatedBy is left out of it.
    /// </summary>
    private static KolmeOrderDto ToDto(OrderRow o) => new(o.Id, o.SiteCode, o.Phone, o.OperatorId, o.SizeId, o.Description, o.AmountCents, o.BaselineId, o.Status, o.ReceiptId, o.CreatedAt);

    /// <summary>
    /// Only the agent id, site and version columns are mapped, and Version can be null.
    /// </summary>
    private sealed class AgentRow { public string AgentId { get; set; } = ""; public string SiteCode { get; set; } = ""; public string? Version { get; set; } }
    /// <summary>
    /// ExpiresAt is Unix milliseconds, while CreatedAt is the string written by Iso.Now.
    /// </summary>
    private sealed class SessionRow { public string Id { get; set; } = ""; public string SiteCode { get; set; } = ""; public string AgentId { get; set; } = ""; public string Status { get; set; } = ""; public string Transport { get; set; } = ""; public long CreatedBy { get; set; } public long ExpiresAt { get; set; } public string CreatedAt { get; set; } = ""; }
    /// <summary>
    /// SaleId stays null until LinkSale, and PrintedAt stays null until a "printed" outcome or
    /// after a reset.
    /// </summary>
    private sealed class ReceiptRow { public long Id { get; set; } public string ExternalId { get; set; } = ""; public string SessionId { get; set; } = ""; public string SiteCode { get; set; } = ""; public string AgentId { get; set; } = ""; public string Phone { get; set; } = ""; public string Description { get; set; } = ""; public long AmountCents { get; set; } public string ReceiptText { get; set; } = ""; public string SourceUrl { get; set; } = ""; public string PrintStatus { get; set; } = ""; public string? PrintMessage { get; set; } public string? PrintedAt { get; set; } public long? SaleId { get; set; } public string CreatedAt { get; set; } = ""; }
    /// <summary>
    /// The receipt data handed in by the import paths. OrderReceipt parses ExternalId as an
    /// integer.
    /// </summary>
    public sealed record VerifiedReceipt(string ExternalId, string SourceUrl, string Phone, long AmountCents, string Description, string ReceiptText);
    /// <summary>
    /// BaselineId is stored as text and compared numerically in OrderReceipt, and ReceiptId stays
    /// null until a receipt is received.
    /// </summary>
    private sealed class OrderRow { public string Id { get; set; } = ""; public string SiteCode { get; set; } = ""; public long CreatedBy { get; set; } public string Phone { get; set; } = ""; public string OperatorId { get; set; } = ""; public string SizeId { get; set; } = ""; public string Description { get; set; } = ""; public long AmountCents { get; set; } public string BaselineId { get; set; } = ""; public string Status { get; set; } = ""; public long? ReceiptId { get; set; } public string CreatedAt { get; set; } = ""; }
}
