/*
 * Keeps one Apple push registration per terminal, with the device token stored encrypted and also
 * as a SHA-256 hash, and walks mobile events so that a sender can deliver them one at a time.
 * Register ties a terminal's current session to a token and sets the device's last_event cursor. A
 * sender lists terminals with Devices, asks Next for the first event the session's operator may
 * see, re-checks it with StillValid, and then calls Complete to move the cursor. Register and
 * Disable both raise the row's version, so a Delivery built before that change no longer matches
 * any row.
 */
using System.Data;
using Dapper;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using Microsoft.Data.Sqlite;

namespace BelviNex.Data.Stores;

public sealed class MobilePushStore(SqliteDatabase db, IClock clock, SecretBox secrets)
{
    /// <summary>
    /// Row of mobile_push_devices; LastEvent is the id of the last mobile event handled for this
    /// terminal.
    /// </summary>
    private sealed class Device
    {
        public long TerminalId { get; set; }
        public long SessionId { get; set; }
        public byte[] TokenCipher { get; set; } = [];
        public byte[] TokenNonce { get; set; } = [];
        public string Environment { get; set; } = "";
        public long Version { get; set; }
        public long LastEvent { get; set; }
    }
    public sealed record Event(long Id, string Kind, long EntityId, string SiteCode, string At);
    public sealed record Registration(string Token, string Environment);
    public sealed record Delivery(long TerminalId, long SessionId, long Version, string Token, string Environment, Event Event);

    public void Register(Registration request, Session session, Principal p)
    {
        p.Require(Permission.MobileAlertsReceive);
        // The session must belong to a paired terminal, and that terminal and operator must be the
        // principal's own.
        if (session.TerminalId is not { } terminal || p.TerminalId != terminal || session.OperatorId != p.OperatorId)
            throw new ForbiddenException("Abbinamento iPhone richiesto.");
        // The token must be even-length hex of 32 to 512 characters, so a 64-character hex token
        // passes and a 63-character one fails.
        if (request.Environment is not ("sandbox" or "production") || request.Token is null || request.Token.Length is < 32 or > 512
            || request.Token.Length % 2 != 0 || !request.Token.All(Uri.IsHexDigit)) throw new ValidationException("Registrazione Apple non valida.");
        // Lowercasing means the same token in either case gives the same hash, which the delete
        // below matches on.
        var token = request.Token.ToLowerInvariant();
        var (cipher, nonce) = secrets.Encrypt(token); var hash = Tokens.Sha256Hex(token); var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM terminals WHERE id=@terminal AND status='approved'", new { terminal }, t) != 1) throw new ForbiddenException("iPhone non approvato.");
            // Removes the same token from any other terminal in this environment, so the token
            // stays on one terminal only.
            c.Execute("DELETE FROM mobile_push_devices WHERE environment=@Environment AND token_hash=@hash AND terminal_id<>@terminal", new { request.Environment, hash, terminal }, t);
            // A new row starts its cursor at the newest event id, so no backlog is sent. On
            // re-registration the cursor is kept only if the session is the same and the row was
            // enabled; otherwise it jumps to the newest event.
            c.Execute(@"INSERT INTO mobile_push_devices(terminal_id,session_id,token_hash,token_cipher,token_nonce,environment,last_event,updated_at)
                VALUES(@terminal,@sid,@hash,@cipher,@nonce,@Environment,(SELECT COALESCE(MAX(id),0) FROM mobile_events),@now)
                ON CONFLICT(terminal_id) DO UPDATE SET session_id=@sid,token_hash=@hash,token_cipher=@cipher,token_nonce=@nonce,environment=@Environment,
                last_event=CASE WHEN mobile_push_devices.session_id=@sid AND mobile_push_devices.enabled=1 THEN mobile_push_devices.last_event ELSE (SELECT COALESCE(MAX(id),0) FROM mobile_events) END,
                enabled=1,version=mobile_push_devices.version+1,updated_at=@now",
                new { terminal, sid = session.Id, hash, cipher, nonce, request.Environment, now }, t);
            return 0;
        }, true);
    }

    public bool Enabled(Session session) => db.Read(c => c.ExecuteScalar<long>(
        "SELECT COUNT(*) FROM mobile_push_devices WHERE terminal_id=@terminal AND session_id=@id AND enabled=1",
        new { terminal = session.TerminalId, id = session.Id }) == 1);
    /// <summary>
    /// Raising version makes any Delivery already handed out fail its Complete and StillValid
    /// checks.
    /// </summary>
    public void Disable(Session session) => db.Read(c => c.Execute("UPDATE mobile_push_devices SET enabled=0,version=version+1 WHERE terminal_id=@terminal AND session_id=@id",
        new { terminal = session.TerminalId, id = session.Id }));

    public IReadOnlyList<Event> Inbox(Principal p, long after)
    {
        p.Require(Permission.MobileAlertsReceive);
        // The 100-row limit is applied before Allowed filters the rows, so fewer than 100 events
        // can come back even when older matches exist.
        return db.Read(c => c.Query<Event>("SELECT * FROM mobile_events WHERE id>@after AND (@admin=1 OR site_code=@site) ORDER BY id DESC LIMIT 100",
            new { after = Math.Max(0, after), admin = p.IsAdmin ? 1 : 0, site = p.SiteCode }).Where(e => Allowed(e, p)).ToList());
    }

    public IReadOnlyList<long> Devices() => db.Read(c => c.Query<long>("SELECT terminal_id FROM mobile_push_devices WHERE enabled=1 ORDER BY terminal_id").ToList());

    /// <summary>
    /// Rebuilds the operator's rights from current rows on every call. It returns null if the
    /// device is disabled, the session is revoked, expired or on another terminal, the terminal is
    /// unapproved, or the operator is inactive.
    /// </summary>
    public Delivery? Next(long terminal)
    {
        return db.InTransaction((c, t) =>
        {
            var device = c.QuerySingleOrDefault<Device>("SELECT * FROM mobile_push_devices WHERE terminal_id=@terminal AND enabled=1", new { terminal }, t);
            if (device is null) return null;
            var session = c.QuerySingleOrDefault<Session>("SELECT s.* FROM sessions s JOIN terminals t ON t.id=s.terminal_id AND t.status='approved' WHERE s.id=@id AND s.revoked=0 AND s.expires_at>@now",
                new { id = device.SessionId, now = Iso.Now(clock) }, t);
            var op = session is null ? null : c.QuerySingleOrDefault<Operator>("SELECT * FROM operators WHERE id=@id AND active=1", new { id = session.OperatorId }, t);
            if (session is null || op is null || session.TerminalId != terminal) return null;
            // A non-admin operator bound to a site may only receive alerts for the session's site.
            if (op.Role is not "amministratore" && op.SiteCode is not null && op.SiteCode != session.SiteCode) return null;
            var p = new Principal(op.Id, op.Username, op.DisplayName, op.Role, session.SiteCode, terminal, Principal.Resolve(op.Role, op.ExtraPermissionsJson));
            if (!p.Has(Permission.MobileAlertsReceive) || op.MustChangePin) return null;
            // Events the operator may not see are skipped by moving the cursor past them. The
            // first allowed event is returned without moving the cursor, which is left to
            // Complete.
            foreach (var e in c.Query<Event>("SELECT * FROM mobile_events WHERE id>@seq ORDER BY id LIMIT 100", new { seq = device.LastEvent }, transaction: t))
            {
                if (Allowed(e, p)) return new Delivery(terminal, session.Id, device.Version, secrets.Decrypt(device.TokenCipher, device.TokenNonce), device.Environment, e);
                c.Execute("UPDATE mobile_push_devices SET last_event=@id WHERE terminal_id=@terminal", new { id = e.Id, terminal }, t);
            }
            return null;
        }, false);
    }

    /// <summary>
    /// The version match makes a stale job a no-op, and MAX keeps the cursor from moving backwards.
    /// When invalidToken is true, the device is also disabled.
    /// </summary>
    public void Complete(Delivery job, bool invalidToken = false) => db.Read(c =>
        c.Execute(@"UPDATE mobile_push_devices SET last_event=MAX(last_event,@seq),enabled=CASE WHEN @invalid=1 THEN 0 ELSE enabled END
        WHERE terminal_id=@TerminalId AND session_id=@SessionId AND version=@Version",
        new { job.TerminalId, job.SessionId, job.Version, seq = job.Event.Id, invalid = invalidToken ? 1 : 0 }));

    /// <summary>
    /// Calls Next again, which can also move the cursor past events that are not allowed. The job
    /// is still valid only if the same session, version and event come back.
    /// </summary>
    public bool StillValid(Delivery job)
    {
        var current = Next(job.TerminalId);
        return current?.SessionId == job.SessionId && current.Version == job.Version && current.Event.Id == job.Event.Id;
    }

    /// <summary>
    /// Unknown event kinds are never delivered, and stock_empty also requires the StockInventory
    /// permission.
    /// </summary>
    public static bool Allowed(Event e, Principal p) => p.Has(Permission.MobileAlertsReceive) && (p.IsAdmin || e.SiteCode == p.SiteCode) && e.Kind switch
    {
        "sale" => true,
        "repair_new" or "repair_status" => true,
        "stock_empty" => p.Has(Permission.StockInventory),
        _ => false
    };
    /// <summary>
    /// Unknown kinds get a generic title.
    /// </summary>
    public static string Title(string kind) => kind switch { "sale" => "Nuova vendita in negozio", "repair_new" => "Nuova riparazione",
        "repair_status" => "Stato riparazione aggiornato", "stock_empty" => "Prodotto esaurito", _ => "Aggiornamento BELVINEX" };
}
