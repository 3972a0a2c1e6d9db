using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>Sedi, operatori, postazioni e sessioni.</summary>
public sealed class OrganizationStore
{
    /// <summary>Durata della sessione dopo un login.</summary>
    public static readonly TimeSpan SessionDuration = TimeSpan.FromHours(14);

    /// <summary>Quanto resta valida una richiesta di abbinamento non approvata, rispetto all'ultima volta in cui si è fatta vedere.</summary>
    public static readonly TimeSpan PairingPendingDuration = TimeSpan.FromHours(24);

    private readonly SqliteDatabase _db;
    private readonly IClock _clock;
    private readonly IChangeNotifier _notifier;

    /// <summary>Costruisce lo store usando le dipendenze fornite dal chiamante.</summary>
    public OrganizationStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier)
    {
        _db = db;
        _clock = clock;
        _notifier = notifier;
    }

    /// <summary>Tutte le sedi, nell'ordine di visualizzazione.</summary>
    public IReadOnlyList<Site> Sites()
    {
        return _db.Read(c => c.Query<Site>("SELECT * FROM sites ORDER BY sort_order, name").ToList());
    }

    /// <summary>Legge una sede per codice: se manca, la risposta è `null`.</summary>
    public Site? Site(string code)
    {
        return _db.Read(c => c.QuerySingleOrDefault<Site>("SELECT * FROM sites WHERE code = @code", new { code }));
    }

    /// <summary>Proiezione nella forma che la rete invia ai client.</summary>
    public static SiteDto ToDto(Site s)
    {
        return new SiteDto(s.Code, s.Name, s.IsPrimary, s.Address, s.Phone, s.Active);
    }

    /// <summary>True lascia vedere anche gli operatori disattivati (gestione) e false solo i validi, sono gli unici che possono accedere.</summary>
    public IReadOnlyList<Operator> Operators(bool includeInactive = true)
    {
        return _db.Read(c => c.Query<Operator>(includeInactive
            ? "SELECT * FROM operators ORDER BY display_name"
            : "SELECT * FROM operators WHERE active = 1 ORDER BY display_name").ToList());
    }

    /// <summary>Legge un operatore per identificativo numerico: se manca, la risposta è `null`.</summary>
    public Operator? Operator(long id)
    {
        return _db.Read(c => c.QuerySingleOrDefault<Operator>("SELECT * FROM operators WHERE id = @id", new { id }));
    }

    /// <summary>Cerca per nome utente senza distinguere maiuscole e minuscole (`COLLATE NOCASE`).</summary>
    public Operator? OperatorByUsername(string username)
    {
        return _db.Read(c => c.QuerySingleOrDefault<Operator>(
          "SELECT * FROM operators WHERE username = @username COLLATE NOCASE", new { username = username.Trim() }));
    }

    /// <summary>Proiezione nella forma che la rete invia ai client.</summary>
    public static OperatorDto ToDto(Operator o)
    {
        // A NULL or empty extra_permissions_json maps to empty grant and deny arrays.
        ExtraPermissions? extra = Json.Deserialize<ExtraPermissions>(o.ExtraPermissionsJson);
        return new OperatorDto(o.Id, o.Username, o.DisplayName, o.Role, o.SiteCode, o.Active,
            o.MustChangePin, extra?.Grant ?? [], extra?.Deny ?? [], o.Version);
    }

    /// <summary>Crea l'elemento, validando prima di scrivere e annotando l'operazione nel giornale se è il caso.</summary>
    public Core.Domain.Operator CreateOperator(OperatorUpsertRequest request, Infrastructure.Actor actor)
    {
        Validate(request, isNew: true);
        string now = Core.Logic.Iso.Now(_clock);
        return _db.InTransaction((c, t) =>
        {
            // Uniqueness is checked case-insensitively inside the transaction, matching
            // OperatorByUsername, so "Mario" and "mario" collide.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM operators WHERE username = @u COLLATE NOCASE", new { u = request.Username.Trim() }, t) > 0)
                throw new ValidationException("Nome utente già in uso.");
            long id = c.ExecuteScalar<long>(
                """
                INSERT INTO operators(username, display_name, role, site_code, pin_hash, extra_permissions_json, must_change_pin, active, created_at, updated_at)
                VALUES (@Username, @DisplayName, @Role, @SiteCode, @PinHash, @Extra, 1, @Active, @now, @now); SELECT last_insert_rowid();
                """,
                new { Username = request.Username.Trim(), DisplayName = request.DisplayName.Trim(), request.Role, SiteCode = StoreHelpers.Clean(request.SiteCode),
                    PinHash = PasswordHasher.Hash(request.Pin), Extra = ExtraJson(request), request.Active, now }, t);
            Operator op = c.QuerySingle<Operator>("SELECT * FROM operators WHERE id = @id", new { id }, t);
            // CreateOperator records the change event but does not publish it, unlike the update
            // paths.
            StoreHelpers.Audit(c, t, actor, now, "create", "operator", id, before: null, after: ToDto(op));
            StoreHelpers.Change(c, t, now, "operator", id, "create");
            return op;
        });
    }

    /// <summary>Aggiorna l'elemento, validando prima di scrivere e annotando l'operazione nel giornale se è il caso.</summary>
    public Core.Domain.Operator UpdateOperator(long id, OperatorUpsertRequest request, Infrastructure.Actor actor)
    {
        Validate(request, isNew: false);
        string now = Core.Logic.Iso.Now(_clock);
        (Core.Domain.Operator op, ChangeEvent change) = _db.InTransaction((c, t) =>
        {
            Operator before = c.QuerySingleOrDefault<Operator>("SELECT * FROM operators WHERE id = @id", new { id }, t)
              ?? throw new NotFoundException("Operatore non trovato.");
            // Optimistic concurrency: the write is refused if the row's version differs from the
            // one the client last saw. Every update below bumps version.
            StoreHelpers.EnsureVersion(request.ExpectedVersion, before.Version, "L'operatore");
            // non si può disattivare né degradare l'ultimo amministratore attivo.
            if ((!request.Active || request.Role != "amministratore") && before.Active && before.Role == "amministratore"
              && c.ExecuteScalar<long>("SELECT COUNT(*) FROM operators WHERE role = 'amministratore' AND active = 1 AND id <> @id", new { id }, t) == 0)
                throw new ValidationException("Non è possibile disattivare o cambiare ruolo all'ultimo amministratore.");
            // An empty or null PIN keeps the existing hash. Only a supplied PIN is rehashed, and
            // it also forces must_change_pin back to 1.
            string hash = string.IsNullOrEmpty(request.Pin) ? before.PinHash : PasswordHasher.Hash(request.Pin);
            c.Execute(
                """
                UPDATE operators SET display_name = @DisplayName, role = @Role, site_code = @SiteCode, pin_hash = @PinHash, extra_permissions_json = @Extra,
                must_change_pin = CASE WHEN @PinChanged = 1 THEN 1 ELSE must_change_pin END, active = @Active, updated_at = @now, version = version + 1 WHERE id = @id
                """,
                new { id, DisplayName = request.DisplayName.Trim(), request.Role, SiteCode = StoreHelpers.Clean(request.SiteCode), PinHash = hash, Extra = ExtraJson(request),
                    PinChanged = string.IsNullOrEmpty(request.Pin) ? 0 : 1, request.Active, now }, t);
            // Deactivation revokes the sessions in the same transaction. Resolve also rejects
            // inactive operators, so either check alone blocks access.
            if (!request.Active) // la richiesta che disattiva un operatore revoca subito le sue sessioni e non serve un passaggio a parte.
                c.Execute("UPDATE sessions SET revoked = 1 WHERE operator_id = @id", new { id }, t);
            Operator after = c.QuerySingle<Operator>("SELECT * FROM operators WHERE id = @id", new { id }, t);
            StoreHelpers.Audit(c, t, actor, now, "update", "operator", id, ToDto(before), ToDto(after));
            return (after, StoreHelpers.Change(c, t, now, "operator", id, "update"));
        });
        // Publishing happens after the transaction returns, so listeners are only notified of
        // committed changes.
        _notifier.Publish(change);
        return op;
    }

    /// <summary>Cambia il PIN dell'operatore dopo aver verificato quello attuale e toglie l'obbligo di cambiarlo al prossimo accesso.</summary>
    public void ChangePin(long operatorId, string currentPin, string newPin, Infrastructure.Actor actor)
    {
        if (!PasswordHasher.IsAcceptablePin(newPin))
            throw new ValidationException("Il nuovo PIN deve avere da 4 a 12 cifre e non essere banale (es. 1234, 0000).");
        string now = Core.Logic.Iso.Now(_clock);
        _db.InTransaction((c, t) =>
        {
            Operator op = c.QuerySingleOrDefault<Operator>("SELECT * FROM operators WHERE id = @operatorId", new { operatorId }, t)
              ?? throw new NotFoundException("Operatore non trovato.");
            if (!PasswordHasher.Verify(currentPin, op.PinHash))
                throw new ValidationException("PIN attuale non corretto.");
            // The version bump makes outstanding edit forms with the old version fail
            // EnsureVersion.
            c.Execute("UPDATE operators SET pin_hash = @hash, must_change_pin = 0, updated_at = @now, version = version + 1 WHERE id = @operatorId",
                new { hash = PasswordHasher.Hash(newPin), now, operatorId }, t);
            StoreHelpers.Audit(c, t, actor, now, "change_pin", "operator", operatorId);
        });
    }

    private static void Validate(OperatorUpsertRequest request, bool isNew)
    {
        var v = new Validator().Require(request.Username, "Nome utente", 50).Require(request.DisplayName, "Nome visualizzato", 120)
          .OneOf(request.Role, Roles.All, "Ruolo");
        if (request.SiteCode is not null) v.OneOf(request.SiteCode, SiteCodes.All, "Sede");
        if (isNew) v.Must(PasswordHasher.IsAcceptablePin(request.Pin), "PIN iniziale: da 4 a 12 cifre, non banale.");
        else if (!string.IsNullOrEmpty(request.Pin)) v.Must(PasswordHasher.IsAcceptablePin(request.Pin), "PIN: da 4 a 12 cifre, non banale.");
        // The null check keeps this from throwing when Username is missing. Require has already
        // recorded that error.
        v.Must(request.Username is null || request.Username.Trim().All(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_'),
          "Nome utente: solo lettere, numeri, punto, trattino e underscore.");
        v.ThrowIfInvalid();
    }

    private static string? ExtraJson(OperatorUpsertRequest request)
    {
        // Null or empty grant and deny lists are stored as NULL rather than as an empty JSON
        // object.
        if ((request.ExtraGrant is null || request.ExtraGrant.Count == 0) && (request.ExtraDeny is null || request.ExtraDeny.Count == 0)) return null;
        return Json.Serialize(new ExtraPermissions(request.ExtraGrant?.ToList(), request.ExtraDeny?.ToList()));
    }

    /// <summary>Tutte le postazioni: prima quelle in attesa, poi le approvate, poi le altre, ciascun gruppo per nome.</summary>
    public IReadOnlyList<Terminal> Terminals()
    {
        return _db.Read(c => c.Query<Terminal>("SELECT * FROM terminals ORDER BY CASE status WHEN 'pending' THEN 0 WHEN 'approved' THEN 1 ELSE 2 END, name").ToList());
    }

    /// <summary>Legge una postazione per identificativo numerico: se manca, la risposta è `null`.</summary>
    public Terminal? Terminal(long id)
    {
        return _db.Read(c => c.QuerySingleOrDefault<Terminal>("SELECT * FROM terminals WHERE id = @id", new { id }));
    }

    /// <summary>Proiezione nella forma che la rete invia ai client.</summary>
    public static TerminalDto ToDto(Terminal t)
    {
        // The pairing code is exposed only while the terminal is pending. Approved and revoked
        // terminals send null.
        return new TerminalDto(t.Id, t.Name, t.MachineId, t.SiteCode, t.Status,
            t.Status == "pending" ? t.PairingCode : null,
            t.ClientVersion, t.OsInfo, t.IpAddress, t.CreatedAt, t.ApprovedAt, t.RevokedAt, t.LastSeenAt, t.Version);
    }

    /// <summary>Una richiesta di abbinamento da una postazione. La prima in assoluto (la postazione-server che si abbina in loopback)
    /// viene approvata subito, così il server resta operativo anche prima che qualcuno accetti le richieste dal pannello.</summary>
    public (Terminal Terminal, string Token) RequestPairing(PairingRequest request, string? ip)
    {
        new Validator()
          .Require(request.MachineId, "Identificativo macchina", 120).Require(request.TerminalName, "Nome postazione", 80)
          .Require(request.ClientVersion, "Versione client", 40).ThrowIfInvalid();
        string now = Core.Logic.Iso.Now(_clock);
        string token = Tokens.NewToken();
        string hash = Tokens.Sha256Hex(token);
        (Terminal term, ChangeEvent change) = _db.InTransaction((c, t) =>
        {
            Terminal? existing = c.QuerySingleOrDefault<Terminal>("SELECT * FROM terminals WHERE machine_id = @m", new { m = request.MachineId }, t);
            // Only a loopback request, or one with no IP, can be auto-approved, and only while no
            // terminal is approved yet. The && binds to the last loopback literal, so for a null
            // IP the pattern matches without the count check.
            bool firstApproved = ip is null or "127.0.0.1" or "::1" or "::ffff:127.0.0.1" && c.ExecuteScalar<long>("SELECT COUNT(*) FROM terminals WHERE status = 'approved'", transaction: t) == 0;
            // Auto-approved terminals get the primary site, or the fixed fallback code if no site
            // is marked primary.
            string primarySite = c.ExecuteScalar<string?>("SELECT code FROM sites WHERE is_primary = 1 LIMIT 1", transaction: t) ?? "colli-aminei";
            long id;
            if (existing is null)
            {
                // At 50 pending rows new machines are refused. Machines that already have a row
                // take the update branch and are never counted against this limit.
                if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM terminals WHERE status = 'pending'", transaction: t) >= 50) // tetto di anti-flood
                    throw new ValidationException("Troppe richieste di abbinamento in attesa: contattare l'amministratore.");
                id = c.ExecuteScalar<long>(
                    """
                    INSERT INTO terminals(name, machine_id, site_code, status, token_hash, pairing_code, client_version, os_info, ip_address, created_at, approved_at, last_seen_at)
                    VALUES (@name, @machine, @site, @status, @hash, @code, @version, @os, @ip, @now, @approvedAt, @now); SELECT last_insert_rowid();
                    """,
                    new
                    {
                        name = request.TerminalName.Trim(), machine = request.MachineId, site = firstApproved ? primarySite : null,
                        status = firstApproved ? "approved" : "pending", hash,
                        code = firstApproved ? null : Tokens.NewPairingCode(), version = request.ClientVersion, os = request.OsInfo, ip,
                        now, approvedAt = firstApproved ? now : null,
                    }, t);
            }
            else
            {
                id = existing.Id;
                // The row is reused by machine_id instead of inserting a new one. site_code is
                // only overwritten on auto-approval (COALESCE keeps the old site otherwise), and
                // approved_by and revoked_at are cleared, so the earlier state leaves no trace on
                // the row.
                c.Execute(
                    """
                    UPDATE terminals SET name = @name, status = @status, site_code = COALESCE(@site, site_code), token_hash = @hash, pairing_code = @code, client_version = @version, os_info = @os, ip_address = @ip,
                    approved_at = @approvedAt, approved_by = NULL, revoked_at = NULL, last_seen_at = @now, version = version + 1 WHERE id = @id
                    """,
                    new
                    {
                        id, name = request.TerminalName.Trim(), status = firstApproved ? "approved" : "pending",
                        site = firstApproved ? primarySite : null, hash,
                        code = firstApproved ? null : Tokens.NewPairingCode(), version = request.ClientVersion, os = request.OsInfo, ip,
                        now, approvedAt = firstApproved ? now : null,
                    }, t);
                // Re-pairing replaces the token hash, so every session opened under the old token
                // is revoked here as well. This also runs when the machine was approved or revoked
                // before: it returns to pending unless this is the first-approved case.
                c.Execute("UPDATE sessions SET revoked = 1 WHERE terminal_id = @id", new { id }, t); // un nuovo abbinamento chiude le sessioni aperte dalla postazione.
            }
            Terminal result = c.QuerySingle<Terminal>("SELECT * FROM terminals WHERE id = @id", new { id }, t);
            // The audit row is attributed to the system actor, tagged with this terminal and IP,
            // because no operator is signed in during pairing.
            StoreHelpers.Audit(c, t, Infrastructure.Actor.System with { TerminalId = id, Ip = ip }, now, "pairing_request", "terminal", id, after: ToDto(result));
            return (result, StoreHelpers.Change(c, t, now, "terminal", id, existing is null ? "create" : "update"));
        });
        _notifier.Publish(change);
        return (term, token);
    }

    /// <summary>Trova la postazione dal suo token; un token vuoto o di lunghezza errata dà `null`.</summary>
    public Terminal? TerminalByToken(string token)
    {
        // Same 64-character gate as Resolve. It only matches the current token_hash, because
        // re-pairing overwrites it.
        if (string.IsNullOrWhiteSpace(token) || token.Length != 64) return null;
        string hash = Tokens.Sha256Hex(token);
        return _db.Read(c => c.QuerySingleOrDefault<Terminal>("SELECT * FROM terminals WHERE token_hash = @hash", new { hash }));
    }

    /// <summary>Aggiorna solo i metadati di una postazione dopo l'autenticazione del suo token, senza rinnovarlo né toccare sedi o stato.</summary>
    public void TouchTerminal(long id, string? clientVersion, string? ip)
    {
        string now = Core.Logic.Iso.Now(_clock);
        // Read is used for a write here. The single UPDATE runs without a transaction, and
        // COALESCE keeps the stored version and IP when the caller passes null.
        _db.Read(c => c.Execute(
          "UPDATE terminals SET last_seen_at = @now, client_version = COALESCE(@clientVersion, client_version), ip_address = COALESCE(@ip, ip_address) WHERE id = @id",
          new { now, clientVersion, ip, id }));
    }

    /// <summary>Approva una richiesta di abbinamento in attesa, collegandola a una sede e registrando chi l'ha fatto.</summary>
    public Terminal ApproveTerminal(long id, TerminalApproveRequest request, Infrastructure.Actor actor)
    {
        new Validator().OneOf(request.SiteCode, SiteCodes.All, "Sede").ThrowIfInvalid();
        string now = Core.Logic.Iso.Now(_clock);
        (Terminal term, ChangeEvent change) = _db.InTransaction((c, t) =>
        {
            Terminal before = c.QuerySingleOrDefault<Terminal>("SELECT * FROM terminals WHERE id = @id", new { id }, t)
              ?? throw new NotFoundException("Postazione non trovata.");
            // Only pending terminals can be approved. A revoked terminal must first re-pair, which
            // puts it back to pending.
            if (before.Status != "pending")
                throw new ValidationException("La postazione non è in attesa di approvazione.");
            // A request expires only when both its creation and its last contact are older than
            // PairingPendingDuration. For example, a request created 30h ago that was last seen 2h
            // ago is still approvable. A LastSeenAt that fails to parse makes the request never
            // expire here.
            if (Core.Logic.Iso.Parse(before.CreatedAt) + PairingPendingDuration < _clock.UtcNow
               && Core.Logic.Iso.TryParse(before.LastSeenAt, out DateTimeOffset lastSeen) && lastSeen + PairingPendingDuration < _clock.UtcNow)
                throw new ValidationException("Richiesta di abbinamento scaduta: ripetere l'abbinamento dalla postazione.");
            c.Execute(
                "UPDATE terminals SET status = 'approved', site_code = @site, name = COALESCE(@name, name), approved_at = @now, approved_by = @by, pairing_code = NULL, version = version + 1 WHERE id = @id",
                new { id, site = request.SiteCode, name = StoreHelpers.Clean(request.Name), now, by = actor.OperatorId }, t);
            Terminal after = c.QuerySingle<Terminal>("SELECT * FROM terminals WHERE id = @id", new { id }, t);
            StoreHelpers.Audit(c, t, actor, now, "approve", "terminal", id, ToDto(before), ToDto(after));
            // The approved site is passed with the change event so that site's listeners can be
            // notified.
            return (after, StoreHelpers.Change(c, t, now, "terminal", id, "update", request.SiteCode));
        });
        _notifier.Publish(change);
        return term;
    }

    /// <summary>La revoca tronca subito l'accesso: sessioni della postazione fissate a revocata e codice di richiesta bruciato.</summary>
    public Terminal RevokeTerminal(long id, Infrastructure.Actor actor)
    {
        string now = Core.Logic.Iso.Now(_clock);
        (Terminal term, ChangeEvent change) = _db.InTransaction((c, t) =>
        {
            Terminal before = c.QuerySingleOrDefault<Terminal>("SELECT * FROM terminals WHERE id = @id", new { id }, t)
              ?? throw new NotFoundException("Postazione non trovata.");
            // Revoking works from any status. Clearing pairing_code also hides a pending code. The
            // token hash is kept, but the status no longer reads approved.
            c.Execute("UPDATE terminals SET status = 'revoked', revoked_at = @now, pairing_code = NULL, version = version + 1 WHERE id = @id", new { id, now }, t);
            c.Execute("UPDATE sessions SET revoked = 1 WHERE terminal_id = @id", new { id }, t);
            Terminal after = c.QuerySingle<Terminal>("SELECT * FROM terminals WHERE id = @id", new { id }, t);
            StoreHelpers.Audit(c, t, actor, now, "revoke", "terminal", id, ToDto(before), ToDto(after));
            // The pre-revoke site is sent because revocation does not change site_code.
            return (after, StoreHelpers.Change(c, t, now, "terminal", id, "update", before.SiteCode));
        });
        _notifier.Publish(change);
        return term;
    }

    /// <summary>Aggiorna solo nome e sede di una postazione approvata o in attesa: lo stato non si cambia qui (usa `Approve`/`Revoke`),
    /// che rimangono gli unici modi per rimetterla in rete o negarne l'accesso.</summary>
    public Terminal UpdateTerminal(long id, TerminalUpdateRequest request, Infrastructure.Actor actor)
    {
        if (request.SiteCode is not null) new Validator().OneOf(request.SiteCode, SiteCodes.All, "Sede").ThrowIfInvalid();
        string now = Core.Logic.Iso.Now(_clock);
        (Terminal term, ChangeEvent change) = _db.InTransaction((c, t) =>
        {
            Terminal before = c.QuerySingleOrDefault<Terminal>("SELECT * FROM terminals WHERE id = @id", new { id }, t)
              ?? throw new NotFoundException("Postazione non trovata.");
            StoreHelpers.EnsureVersion(request.ExpectedVersion, before.Version, "La postazione");
            // Null name or site leaves the stored value. Status is never touched here.
            c.Execute("UPDATE terminals SET name = COALESCE(@name, name), site_code = COALESCE(@site, site_code), version = version + 1 WHERE id = @id",
                new { id, name = StoreHelpers.Clean(request.Name), site = request.SiteCode }, t);
            Terminal after = c.QuerySingle<Terminal>("SELECT * FROM terminals WHERE id = @id", new { id }, t);
            StoreHelpers.Audit(c, t, actor, now, "update", "terminal", id, ToDto(before), ToDto(after));
            return (after, StoreHelpers.Change(c, t, now, "terminal", id, "update", after.SiteCode));
        });
        _notifier.Publish(change);
        return term;
    }

    /// <summary>Verifica nome utente e PIN, sceglie la sede di lavoro e apre una nuova sessione restituendone il token.</summary>
    public LoginResult Login(LoginRequest request, Terminal? terminal, string? ip)
    {
        string now = Core.Logic.Iso.Now(_clock);
        Operator? op = OperatorByUsername(request.Username ?? "");
        // Unknown user, inactive operator and wrong PIN all give the same message and the same
        // diagnostic entry, so the response does not reveal which check failed.
        if (op is null || !op.Active || !PasswordHasher.Verify(request.Pin, op.PinHash))
        {
            // il tentativo fallito resta tra gli eventi diagnostici.
            _db.Read(c => c.Execute(
              """INSERT INTO diagnostic_events(at, level, area, code, message, terminal_id, details_json) VALUES (@now, 'warn', 'auth', 'login_failed', 'Accesso rifiutato', @term, @details)""",
              new { now, term = terminal?.Id, details = Json.Serialize(new { username = request.Username, ip }) }));
            throw new ForbiddenException("Nome utente o PIN non corretti.");
        }
        // ResolveSite runs before the session transaction, so a site refusal leaves no session and
        // no audit row.
        string siteCode = ResolveSite(op, request.SiteCode, terminal);
        string token = Tokens.NewToken();
        // Expiry is computed from _clock.UtcNow rather than parsing now. With the 14h duration, a
        // login at 08:00 UTC expires at 22:00 UTC unless Resolve extends it.
        string expires = Core.Logic.Iso.Format(_clock.UtcNow + SessionDuration);
        Session session = _db.InTransaction((c, t) =>
        {
            long sid = c.ExecuteScalar<long>(
                """
                INSERT INTO sessions(token_hash, operator_id, terminal_id, site_code, created_at, expires_at, last_activity_at, revoked)
                VALUES (@hash, @op, @term, @site, @now, @expires, @now, 0); SELECT last_insert_rowid();
                """,
                new { hash = Tokens.Sha256Hex(token), op = op.Id, term = terminal?.Id, site = siteCode, now, expires }, t);
            StoreHelpers.Audit(c, t, new Infrastructure.Actor(op.Id, terminal?.Id, siteCode, ip), now, "login", "session", sid, before: null, after: new { op.Username, siteCode });
            return c.QuerySingle<Session>("SELECT * FROM sessions WHERE id = @id", new { id = sid }, t);
        });
        return new LoginResult(token, op, session);
    }

    /// <summary>Un operatore non amministratore resta confinato alla propria sede; un amministratore lavora su quella della postazione o quella richiesta.</summary>
    private static string ResolveSite(Core.Domain.Operator op, string? requested, Terminal? terminal)
    {
        // Precedence: explicit request, then the terminal's site, then the operator's site, then
        // the fixed fallback. A blank request string counts as absent via Clean.
        string site = StoreHelpers.Clean(requested) ?? terminal?.SiteCode ?? op.SiteCode ?? "colli-aminei";
        if (!SiteCodes.IsValid(site)) throw new ValidationException("Sede non valida.");
        // Non-admins with an assigned site may only use that site. A non-admin with no assigned
        // site may use any valid one.
        if (op.Role != "amministratore" && op.SiteCode is not null && site != op.SiteCode)
            throw new ForbiddenException("L'operatore è assegnato alla sede " + op.SiteCode + ".");
        return site;
    }

    /// <summary>Risolve il token in sessione e operatore validi; lo scorrimento a finestra riallunga la scadenza, così chi lavora non viene buttato fuori a metà d'uso.</summary>
    public ResolvedSession? Resolve(string token)
    {
        // Tokens are expected to be exactly 64 characters. Any other length is rejected before
        // hashing, with no database hit.
        if (string.IsNullOrWhiteSpace(token) || token.Length != 64) return null;
        string hash = Tokens.Sha256Hex(token);
        var now = _clock.UtcNow;
        return _db.Read(c =>
        {
            // The hash lookup only finds non-revoked sessions. Revoked and unknown tokens both
            // yield null, so callers cannot tell them apart.
            Session? session = c.QuerySingleOrDefault<Session>("SELECT * FROM sessions WHERE token_hash = @hash AND revoked = 0", new { hash });
            if (session is null) return null;
            // An unparsable expires_at is treated as expired, not as valid.
            if (!Core.Logic.Iso.TryParse(session.ExpiresAt, out DateTimeOffset expires) || expires < now) return null;
            Operator? op = c.QuerySingleOrDefault<Operator>("SELECT * FROM operators WHERE id = @id AND active = 1", new { id = session.OperatorId });
            if (op is null) return null;
            // scorrimento a finestra: oltre cinque minuti di silenzio la sessione si allunga di nuovo a partire da ora.
            if (Core.Logic.Iso.TryParse(session.LastActivityAt, out DateTimeOffset last) && now - last > TimeSpan.FromMinutes(5))
            {
                c.Execute("UPDATE sessions SET last_activity_at = @now, expires_at = @expires WHERE id = @id",
                    new { now = Core.Logic.Iso.Format(now), expires = Core.Logic.Iso.Format(now + SessionDuration), id = session.Id });
            }
            return new ResolvedSession(session, op);
        });
    }

    /// <summary>Segna la sessione corrente come revocata (logout); il token già valido non basta più a riusarla.</summary>
    public void Logout(string token)
    {
        string hash = Tokens.Sha256Hex(token);
        // Unknown or malformed tokens simply update zero rows. No error is raised.
        _db.Read(c => c.Execute("UPDATE sessions SET revoked = 1 WHERE token_hash = @hash", new { hash }));
    }

    /// <summary>Conta le sessioni non revocate e non ancora scadute.</summary>
    public int ActiveSessions()
    {
        // Expiry is compared as ISO strings, which relies on Iso.Format producing a consistently
        // ordered UTC text form.
        return _db.Read(c => (int)c.ExecuteScalar<long>("SELECT COUNT(*) FROM sessions WHERE revoked = 0 AND expires_at > @now", new { now = Core.Logic.Iso.Now(_clock) }));
    }

    /// <summary>Cancella le sessioni scadute da più di sette giorni: le attive non si toccano, così un login non viene mai annullato in silenzio.</summary>
    public int PurgeExpiredSessions()
    {
        // Only sessions expired more than 7 days ago are deleted, measured against the current
        // clock. Revoked but unexpired sessions stay until they age out.
        return _db.Read(c => c.Execute("DELETE FROM sessions WHERE expires_at < @cutoff", new { cutoff = Core.Logic.Iso.Format(_clock.UtcNow - TimeSpan.FromDays(7)) }));
    }

    /// <summary>Esito di un accesso riuscito: il chiamante usa l'operatore e la sessione creata.</summary>
    public sealed record LoginResult(string Token, Core.Domain.Operator Operator, Session Session);

    /// <summary>Sessione valida insieme all'operatore che la usa.</summary>
    public sealed record ResolvedSession(Session Session, Core.Domain.Operator Operator);
}
