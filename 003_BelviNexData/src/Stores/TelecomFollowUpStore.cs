/*
 * Lists pending telecom follow-up reminders, reads and saves each case's follow-up settings, and
 * records the outcome of a reminder. DueSql derives reminders from cases: a contract reminder
 * falls due notice_days before contract_end, and a callback reminder falls due on callback_at.
 * Each reminder gets a schedule_key, and it stays pending until an event with that key is stored.
 * List adds filters and paging to that query. Complete checks the same query again inside a
 * transaction before inserting the event, moving callback_at and publishing the change. Load
 * enforces permission and site access for every per-case call.
 */
using System.Data;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

public sealed class TelecomFollowUpStore
{
    /// <summary>
    /// Columns shared by Load and the basis part of DueSql; DueSql never selects consent_note, so
    /// ConsentNote stays null on a DueRow.
    /// </summary>
    private class SettingsRow
    {
        public long CaseId { get; set; }
        public string SiteCode { get; set; } = "";
        public string? CustomerName { get; set; }
        public string Carrier { get; set; } = "";
        public string? LineNumber { get; set; }
        public string? ContactPhone { get; set; }
        public string? ContractEnd { get; set; }
        public string? CallbackAt { get; set; }
        public int NoticeDays { get; set; }
        /// <summary>
        /// Null means no consent choice is stored, either because there is no settings row or
        /// because the stored value is null; Complete accepts only true for contact outcomes.
        /// </summary>
        public bool? ContactConsent { get; set; }
        public string? ConsentNote { get; set; }
        public long Version { get; set; }
        public string Status { get; set; } = "";
    }
    private sealed class DueRow : SettingsRow
    {
        public string Kind { get; set; } = "";
        public string TargetDate { get; set; } = "";
        public string DueOn { get; set; } = "";
        /// <summary>
        /// Built as kind:target_date:due_on, so changing contract_end, callback_at or notice_days
        /// gives a new key and a new pending reminder, even if the old one was already handled.
        /// </summary>
        public string ScheduleKey { get; set; } = "";
    }
    private sealed class EventRow
    {
        public long Id { get; set; }
        public long CaseId { get; set; }
        public string Kind { get; set; } = "";
        public string TargetDate { get; set; } = "";
        public string DueOn { get; set; } = "";
        public string Outcome { get; set; } = "";
        public string Note { get; set; } = "";
        public string? NextCheckOn { get; set; }
        public string? OperatorName { get; set; }
        public string CreatedAt { get; set; } = "";
        public string RequestHash { get; set; } = "";
    }
    private readonly SqliteDatabase db;
    private readonly IClock clock;
    private readonly IChangeNotifier notifier;

    public TelecomFollowUpStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier)
    {
        this.db = db;
        this.clock = clock;
        this.notifier = notifier;
    }

    /// <summary>
    /// Ends after the pending CTE, so each caller appends its own final SELECT. Closed statuses
    /// drop out entirely, and only 'attiva' cases get contract reminders. With notice_days 30,
    /// due_on is contract_end minus 30 days. Rows where SQLite date() returns NULL for an
    /// unparsable contract_end are removed in scheduled.
    /// </summary>
    private const string DueSql = """
WITH basis AS (
 SELECT tc.id case_id,tc.site_code,cu.name customer_name,tc.carrier,tc.phone_number line_number,
 COALESCE(NULLIF(cu.phone,''),NULLIF(cu.phone2,'')) contact_phone,tc.contract_end,tc.callback_at,
 COALESCE(fs.notice_days,30) notice_days,fs.contact_consent,tc.version,tc.status
 FROM telecom_cases tc LEFT JOIN customers cu ON cu.id=tc.customer_id
 LEFT JOIN telecom_followup_settings fs ON fs.case_id=tc.id
 WHERE tc.status NOT IN ('annullata','stornata','rifiutata')
), dates AS (
 SELECT *, 'contract' kind,contract_end target_date,date(contract_end,'-'||notice_days||' days') due_on
 FROM basis WHERE status='attiva' AND contract_end IS NOT NULL
 UNION ALL
 SELECT *, 'callback' kind,callback_at target_date,callback_at due_on FROM basis WHERE callback_at IS NOT NULL
), scheduled AS (
 SELECT *,kind||':'||target_date||':'||due_on schedule_key FROM dates WHERE due_on IS NOT NULL
), pending AS (
 SELECT * FROM scheduled d WHERE NOT EXISTS(SELECT 1 FROM telecom_followup_events e WHERE e.case_id=d.case_id AND e.schedule_key=d.schedule_key)
) 
""";

    public Page<TelecomReminderDto> List(Principal p, string? siteCode = null, string? through = null, string? query = null, int page = 1, int pageSize = 50)
    {
        p.Require(Permission.TelecomEdit);
        if (siteCode is not null) p.RequireSite(siteCode);
        // Non-admins are always limited to their own site, whatever siteCode they pass; for an
        // admin a null siteCode lists every site.
        var scope = p.IsAdmin ? siteCode : p.SiteCode;
        Date(through, "Limite scadenze");
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        // offset is computed in long, so page 3 with pageSize 50 gives 100 without int overflow on
        // large pages.
        var args = new { site = scope, through, like = string.IsNullOrWhiteSpace(query) ? null : StoreHelpers.Like(query), pageSize, offset = (page - 1L) * pageSize };
        // The page and the total count run against the same arguments and filters in one read, so
        // the count matches the rows that can be paged.
        return db.Read(c => new Page<TelecomReminderDto>([.. c.Query<DueRow>(DueSql + """
 SELECT * FROM pending WHERE (@site IS NULL OR site_code=@site) AND (@through IS NULL OR due_on<=@through) AND (@like IS NULL OR customer_name LIKE @like OR carrier LIKE @like OR line_number LIKE @like) ORDER BY due_on,case_id,kind LIMIT @pageSize OFFSET @offset
""", args).Select(Dto)], c.ExecuteScalar<int>(DueSql + """
 SELECT COUNT(*) FROM pending WHERE (@site IS NULL OR site_code=@site) AND (@through IS NULL OR due_on<=@through) AND (@like IS NULL OR customer_name LIKE @like OR carrier LIKE @like OR line_number LIKE @like)
""", args), page, pageSize));
    }

    public TelecomFollowUpSettingsDto Get(long id, Principal p) => db.Read(c => Settings(Load(c, null, id, p)));

    public Page<TelecomFollowUpEventDto> History(long id, Principal p, int page = 1, int pageSize = 50)
    {
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        return db.Read(c =>
        {
            // Called only for its permission, site and not-found checks; the settings it returns
            // are discarded.
            Load(c, null, id, p);
            var args = new { id, pageSize, offset = (page - 1L) * pageSize };
            // Newest events come first; the count ignores paging.
            return new Page<TelecomFollowUpEventDto>([.. c.Query<EventRow>("SELECT e.*,o.display_name operator_name FROM telecom_followup_events e LEFT JOIN operators o ON o.id=e.operator_id WHERE case_id=@id ORDER BY e.id DESC LIMIT @pageSize OFFSET @offset", args).Select(Dto)], c.ExecuteScalar<int>("SELECT COUNT(*) FROM telecom_followup_events WHERE case_id=@id", args), page, pageSize);
        });
    }

    public TelecomFollowUpSettingsDto Save(long id, TelecomFollowUpSettingsRequest r, Principal p, Actor actor)
    {
        Date(r.ContractEnd, "Fine vincolo");
        Date(r.CallbackAt, "Prossimo controllo");
        // The notice period is limited to these four values.
        if (r.NoticeDays is not (7 or 15 or 30 or 60)) throw new ValidationException("Scegliere un preavviso di 7, 15, 30 o 60 giorni.");
        string? note = StoreHelpers.Clean(r.ConsentNote);
        // A null note is allowed only while consent is null; once consent is set to true or false,
        // the note must be 3 to 2000 characters after cleaning.
        if (note?.Length > 2000 || (r.ContactConsent is not null && (note?.Length ?? 0) < 3)) throw new ValidationException("Documentare la scelta sul ricontatto con una nota da 3 a 2000 caratteri.");
        var (result, change) = db.InTransaction((c, t) =>
        {
            // Reloading inside the transaction lets the version and status checks see the
            // committed state that this update will replace.
            var s = Load(c, t, id, p);
            StoreHelpers.EnsureVersion(r.ExpectedVersion, s.Version, "La pratica");
            if (s.Status is "annullata" or "stornata" or "rifiutata") throw new ValidationException("La pratica è chiusa: nessuna nuova scadenza.");
            var now = Iso.Now(clock);
            c.Execute("INSERT INTO telecom_followup_settings(case_id,notice_days,contact_consent,consent_note) VALUES(@id,@days,@consent,@note) ON CONFLICT(case_id) DO UPDATE SET notice_days=@days,contact_consent=@consent,consent_note=@note", new { id, days = r.NoticeDays, consent = r.ContactConsent, note }, t);
            // The version increment rejects any other client still holding the old
            // ExpectedVersion.
            c.Execute("UPDATE telecom_cases SET contract_end=@end,callback_at=@callback,version=version+1,updated_at=@now WHERE id=@id", new { id, end = r.ContractEnd, callback = r.CallbackAt, now }, t);
            // Reloaded so the audit entry and the result show the stored state after the upsert
            // and the update.
            var after = Settings(Load(c, t, id, p));
            StoreHelpers.Audit(c, t, actor with { OperatorId = p.OperatorId }, now, "followup_settings", "telecom_case", id, Settings(s), after);
            return (after, StoreHelpers.Change(c, t, now, "telecom_case", id, "update", s.SiteCode));
        });
        // Published only after InTransaction returns, so listeners never hear of a change that was
        // rolled back.
        notifier.Publish(change);
        return result;
    }

    public TelecomFollowUpEventDto Complete(long id, TelecomFollowUpCompleteRequest r, Principal p, Actor actor)
    {
        string? note = StoreHelpers.Clean(r.Note);
        if ((note?.Length ?? 0) < 3 || note!.Length > 2000) throw new ValidationException("Indicare una nota da 3 a 2000 caratteri.");
        if (r.Outcome is not ("contacted" or "no_answer" or "reviewed" or "dismissed")) throw new ValidationException("Esito non valido.");
        // RequestId is the idempotency key per case, and ScheduleKey is capped at 100 characters.
        if (!Guid.TryParse(r.RequestId, out _) || r.ScheduleKey is null || r.ScheduleKey.Length > 100) throw new ValidationException("Identificativo richiesta non valido.");
        Date(r.NextCheckOn, "Prossimo controllo");
        // The hash covers the whole serialized request, so a retry counts as the same request only
        // if every field matches.
        string hash = Tokens.Sha256Hex(Json.Serialize(r));
        var (result, change) = db.InTransaction((c, t) =>
        {
            var settings = Load(c, t, id, p);
            var existing = c.QuerySingleOrDefault<EventRow>("SELECT e.*,o.display_name operator_name FROM telecom_followup_events e LEFT JOIN operators o ON o.id=e.operator_id WHERE case_id=@id AND request_id=@request", new { id, request = r.RequestId }, t);
            // Replays are checked before the version, so a retry after a successful call, which
            // raised the version, still returns the stored event instead of failing.
            if (existing is not null)
            {
                if (existing.RequestHash != hash) throw new ConcurrencyException("Richiesta già usata con un contenuto diverso.");
                // A replay returns no change, so nothing is published twice.
                return (Dto(existing), (ChangeEvent?)null);
            }
            StoreHelpers.EnsureVersion(r.ExpectedVersion, settings.Version, "La pratica");
            // Running DueSql again rejects keys that are already handled or that no longer exist
            // because the dates or the notice period changed.
            var due = c.QuerySingleOrDefault<DueRow>(DueSql + " SELECT * FROM pending WHERE case_id=@id AND schedule_key=@key", new { id, key = r.ScheduleKey }, t) ?? throw new ConcurrencyException("Scadenza già gestita o modificata: aggiornare l'elenco.");
            string today = Iso.BusinessDate(clock.UtcNow);
            // An ordinal comparison is valid because both values are YYYY-MM-DD strings.
            if (string.CompareOrdinal(due.DueOn, today) > 0) throw new ValidationException("Il promemoria non è ancora in scadenza.");
            // Only contact outcomes need explicit consent; reviewed and dismissed can be recorded
            // without it.
            if (r.Outcome is "contacted" or "no_answer" && settings.ContactConsent != true) throw new ValidationException("Ricontatto non autorizzato: verificare il consenso. È possibile registrare una verifica interna.");
            if (r.Outcome == "no_answer" && r.NextCheckOn is null) throw new ValidationException("Indicare la data del nuovo controllo dopo una mancata risposta.");
            if (r.NextCheckOn is not null && string.CompareOrdinal(r.NextCheckOn, today) <= 0) throw new ValidationException("Il prossimo controllo deve essere successivo a oggi.");
            string now = Iso.Now(clock);
            long eventId = c.ExecuteScalar<long>("""
INSERT INTO telecom_followup_events(case_id,schedule_key,kind,target_date,due_on,outcome,note,next_check_on,operator_id,created_at,request_id,request_hash)
VALUES(@id,@key,@kind,@target,@due,@outcome,@note,@next,@op,@now,@request,@hash); SELECT last_insert_rowid();
""", new { id, key = r.ScheduleKey, kind = due.Kind, target = due.TargetDate, due = due.DueOn, outcome = r.Outcome, note, next = r.NextCheckOn, op = p.OperatorId, now, request = r.RequestId, hash }, t);
            // This check runs after the insert but inside the transaction, so throwing rolls the
            // event back. It blocks a contract reminder from replacing a different callback that
            // is already scheduled.
            if (r.NextCheckOn is not null && due.Kind != "callback" && settings.CallbackAt is not null && settings.CallbackAt != r.NextCheckOn) throw new ValidationException("Esiste già un controllo programmato: modificarlo nelle impostazioni della pratica prima di ripianificare.");
            // NextCheckOn, when given, becomes the new callback_at. Completing a callback reminder
            // without one clears callback_at, which removes that reminder. Otherwise the existing
            // callback is kept.
            c.Execute("UPDATE telecom_cases SET callback_at=CASE WHEN @next IS NOT NULL THEN @next WHEN @kind='callback' THEN NULL ELSE callback_at END,version=version+1,updated_at=@now WHERE id=@id", new { id, next = r.NextCheckOn, kind = due.Kind, now }, t);
            StoreHelpers.Audit(c, t, actor with { OperatorId = p.OperatorId }, now, "followup_result", "telecom_case", id, null, new { key = r.ScheduleKey, r.Outcome, note, next = r.NextCheckOn, eventId });
            // Read back to include the operator's display name in the result.
            var created = c.QuerySingle<EventRow>("SELECT e.*,o.display_name operator_name FROM telecom_followup_events e LEFT JOIN operators o ON o.id=e.operator_id WHERE e.id=@eventId", new { eventId }, t);
            return (Dto(created), StoreHelpers.Change(c, t, now, "telecom_case", id, "update", settings.SiteCode));
        });
        if (change is not null) notifier.Publish(change);
        return result;
    }

    /// <summary>
    /// A null date is always accepted; only a non-null value must be a valid business date.
    /// </summary>
    private static void Date(string? date, string name) { if (date is not null && !Iso.IsBusinessDate(date)) throw new ValidationException(name + ": usare una data valida AAAA-MM-GG."); }
    /// <summary>
    /// The site check comes after the query because the case's site is known only from its row; a
    /// missing case throws NotFoundException before any site check.
    /// </summary>
    private static SettingsRow Load(IDbConnection c, IDbTransaction? t, long id, Principal p)
    {
        p.Require(Permission.TelecomEdit);
        var s = c.QuerySingleOrDefault<SettingsRow>("""
SELECT tc.id case_id,tc.site_code,cu.name customer_name,tc.carrier,tc.phone_number line_number,
COALESCE(NULLIF(cu.phone,''),NULLIF(cu.phone2,'')) contact_phone,tc.contract_end,tc.callback_at,tc.version,tc.status,
COALESCE(fs.notice_days,30) notice_days,fs.contact_consent,fs.consent_note
FROM telecom_cases tc LEFT JOIN customers cu ON cu.id=tc.customer_id LEFT JOIN telecom_followup_settings fs ON fs.case_id=tc.id WHERE tc.id=@id
""", new { id }, t) ?? throw new NotFoundException("Pratica non trovata.");
        p.RequireSite(s.SiteCode);
        return s;
    }
    private static TelecomFollowUpSettingsDto Settings(SettingsRow r) => new(r.CaseId, r.SiteCode, r.CustomerName, r.Carrier, r.LineNumber, r.ContactPhone, r.ContractEnd, r.CallbackAt, r.NoticeDays, r.ContactConsent, r.ConsentNote, r.Version);
    /// <summary>
    /// The settings version goes out with each reminder so the client can send it back as
    /// ExpectedVersion to Complete.
    /// </summary>
    private static TelecomReminderDto Dto(DueRow r) => new(r.CaseId, r.SiteCode, r.CustomerName, r.Carrier, r.LineNumber, r.ContactPhone, r.Kind, r.TargetDate, r.DueOn, r.ScheduleKey, r.ContactConsent, r.Version);
    private static TelecomFollowUpEventDto Dto(EventRow r) => new(r.Id, r.CaseId, r.Kind, r.TargetDate, r.DueOn, r.Outcome, r.Note, r.NextCheckOn, r.OperatorName, r.CreatedAt);
}
