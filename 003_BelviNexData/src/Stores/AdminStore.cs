/*
 * Keeps administrative payment deadlines, with their recurring series and the payment events
 * recorded against them, in SQLite through Dapper. Reads and writes go through RequirePayment,
 * which checks the permission and hides other operators' personal rows. Each write runs in one
 * transaction together with its audit row and change record, and the change is published only
 * after the transaction returns. Generate is called from List, Save and SetSeries. It materialises
 * the series occurrences due within 90 days and marks overdue rows, so every listing first
 * refreshes stored state. Payment and void requests carry request ids, so a retried call returns
 * the stored outcome instead of writing twice.
 */
using System.Data;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

public sealed partial class AdminStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier)
{
    private readonly SqliteDatabase _db = db;
    private readonly IClock _clock = clock;
    private readonly IChangeNotifier _notifier = notifier;

    /// <summary>
    /// Rows with a null owner are shared. Owned rows are returned only to their owner, and anyone
    /// else gets the same NotFoundException as for a missing id.
    /// </summary>
    internal static AdminPayment RequirePayment(IDbConnection c, IDbTransaction? t, long id, Principal p)
    {
        p.Require(Permission.AdminArea);
        return c.QuerySingleOrDefault<AdminPayment>("SELECT * FROM admin_payments WHERE id=@id AND (owner_id IS NULL OR owner_id=@op)", new { id, op = p.OperatorId }, t) ?? throw new NotFoundException("Scadenza non trovata.");
    }

    public IReadOnlyList<AdminPaymentDto> List(string? status, string? category, string? from, string? to, Principal p)
    {
        p.Require(Permission.AdminArea);
        Generate();
        // Null filters are bound as SQL NULL, so each "@x IS NULL OR" clause drops that condition.
        // The date bounds compare due_date strings, which sort correctly for yyyy-MM-dd values.
        return _db.Read(c => c.Query<AdminPayment>("SELECT * FROM admin_payments WHERE (owner_id IS NULL OR owner_id=@op) AND (@status IS NULL OR status=@status) AND (@category IS NULL OR category=@category) AND (@from IS NULL OR due_date>=@from) AND (@to IS NULL OR due_date<=@to) ORDER BY due_date,id", new { op = p.OperatorId, status, category, from, to }).Select(ToDto).ToList());
    }

    public AdminPaymentDto Save(long? id, AdminPaymentUpsertRequest r, Principal p, Actor actor)
    {
        p.Require(Permission.AdminArea);
        new Validator().OneOf(r.Category, AdminPaymentCategories.All, "Categoria").Require(r.Description, "Descrizione", 240).Positive((double)r.AmountCents, "Importo").Must(Iso.IsBusinessDate(r.DueDate), "Scadenza non valida.").OneOf(r.Recurrence, Recurrences.All, "Ricorrenza").ThrowIfInvalid();
        // Request ids are kept only for creates. A null id stays null because the lifted
        // comparison below yields false, which skips the length check.
        var requestId = id == null ? StoreHelpers.Clean(r.RequestId) : null;
        if (requestId?.Length > 120)
        {
            throw new ValidationException("Identificativo richiesta troppo lungo.");
        }
        var now = Iso.Now(_clock);
        // The delegate returns the DTO and a change event. A replayed create returns a null
        // change, so nothing is published for it.
        var result = _db.InTransaction((c, t) =>
        {
            AdminPaymentDto dto;
            if (id == null)
            {
                var requestLookup = requestId;
                if (requestLookup != null)
                {
                    var existing = c.QuerySingleOrDefault<AdminPayment>("SELECT * FROM admin_payments WHERE request_id=@requestLookup", new { requestLookup }, t);
                    if (existing != null)
                    {
                        // A retried create with the same request id returns the stored row only
                        // when every field matches what was saved; notes are cleaned the same way
                        // as on insert so whitespace differences do not count as a mismatch; an owned
                        // row was a personal create.
                        var comparable = r with { RequestId = null, Notes = StoreHelpers.Clean(r.Notes) };
                        var stored = new AdminPaymentUpsertRequest(existing.Category, existing.Description, existing.Counterpart, existing.AmountCents, existing.DueDate, existing.Recurrence, existing.SiteCode, existing.Notes, null, existing.OwnerId != null);
                        if (comparable != stored)
                        {
                            throw new ValidationException("Identificativo richiesta già utilizzato.");
                        }
                        dto = ToDto(existing);
                        return (dto, null);
                    }
                }
                // Every row is inserted as shared. Ownership is applied by the following update,
                // so the idempotency comparison above reads a personal create back through
                // OwnerId.
                dto = ToDto(c.QuerySingle<AdminPayment>(@"INSERT INTO admin_payments(category,description,counterpart,amount_cents,due_date,recurrence,site_code,notes,request_id,created_at,updated_at)
 VALUES(@Category,@Description,@Counterpart,@AmountCents,@DueDate,@Recurrence,@SiteCode,@Notes,@RequestId,@now,@now)
 RETURNING *", new { r.Category, Description = r.Description.Trim(), Counterpart = StoreHelpers.Clean(r.Counterpart), r.AmountCents, r.DueDate, r.Recurrence, r.SiteCode, Notes = StoreHelpers.Clean(r.Notes), now, RequestId = requestId }, t));
                // A personal deadline belongs to the caller, and only he sees it.
                if (r.Personal)
                {
                    c.Execute("UPDATE admin_payments SET owner_id=@owner WHERE id=@id", new { owner = p.OperatorId, id = dto.Id }, t);
                    dto = dto with { Personal = true };
                }
            }
            else
            {
                var entity = RequirePayment(c, t, id.Value, p);
                // Rows with any recorded amount are locked here. Amounts must be changed through
                // VoidPayment first.
                if (entity.Paid)
                {
                    throw new ConflictException("Scadenza pagata/parziale: modificare prima il pagamento.");
                }
                // This is an optimistic concurrency check. When the caller sends no
                // ExpectedVersion, the version just read is used, so only a change made between
                // the read and this update conflicts. Zero affected rows covers both a version
                // mismatch and a row that is not visible.
                var changed = c.Execute(@"UPDATE admin_payments SET category=@Category,description=@Description,counterpart=@Counterpart,amount_cents=@AmountCents,due_date=@DueDate,recurrence=@Recurrence,site_code=@SiteCode,notes=@Notes,updated_at=@now,version=version+1 WHERE id=@id AND (owner_id IS NULL OR owner_id=@ownerFilter) AND version=@version", new { id, r.Category, Description = r.Description.Trim(), Counterpart = StoreHelpers.Clean(r.Counterpart), r.AmountCents, r.DueDate, r.Recurrence, r.SiteCode, Notes = StoreHelpers.Clean(r.Notes), now, ownerFilter = p.OperatorId, version = r.ExpectedVersion ?? entity.Version }, t);
                if (changed == 0)
                {
                    throw new ConflictException("La scadenza è stata modificata o non è accessibile.");
                }
                dto = ToDto(RequirePayment(c, t, id.Value, p));
            }
            StoreHelpers.Audit(c, t, actor, now, id == null ? "create" : "update", "admin_payment", dto.Id, null);
            return (dto, StoreHelpers.Change(c, t, now, "admin_payment", dto.Id, id == null ? "create" : "update"));
        });
        if (result.Item2 != null)
        {
            _notifier.Publish(result.Item2);
        }
        // This runs after commit so that a new or edited row is picked up by the overdue marking.
        // The final re-read then shows any status it changed.
        Generate();
        return _db.Read(c => ToDto(RequirePayment(c, null, result.Item1.Id, p)));
    }

    /// <summary>
    /// The template's own due date becomes the anchor, so generated occurrences start one
    /// recurrence period after the template.
    /// </summary>
    internal static long StartSeries(IDbConnection c, IDbTransaction t, long id, string anchor, string recurrence, string now)
    {
        var series = c.ExecuteScalar<long>("INSERT INTO admin_series(template_id,anchor_date,recurrence,created_at) VALUES(@id,@anchor,@recurrence,@now); SELECT last_insert_rowid();", new { id, anchor, recurrence, now }, t);
        c.Execute("UPDATE admin_payments SET series_id=@series WHERE id=@id", new { series, id }, t);
        return series;
    }

    /// <summary>
    /// The permission check comes from RequirePayment. Without a series, only an activation of a
    /// recurring row is accepted, and a stop request there is rejected too. With a series, only its
    /// active flag is toggled.
    /// </summary>
    public void SetSeries(long id, bool active, Principal p, Actor actor)
    {
        var now = Iso.Now(_clock);
        _db.InTransaction((c, t) =>
        {
            var payment = RequirePayment(c, t, id, p);
            if (payment.SeriesId == null)
            {
                if (active && payment.Recurrence != "nessuna")
                {
                    StartSeries(c, t, id, payment.DueDate, payment.Recurrence, now);
                }
                else
                {
                    throw new ValidationException("La scadenza non ha una ricorrenza da attivare.");
                }
            }
            else
            {
                c.Execute("UPDATE admin_series SET active=@active WHERE id=@series", new
                {
                    active = active ? 1 : 0, series = payment.SeriesId
                }, t);
            }
            StoreHelpers.Audit(c, t, actor, now, active ? "series_start" : "series_stop", "admin_payment", id, null);
            return 0;
        });
        // Generate runs straight away so a newly activated series has its upcoming occurrences
        // before the next listing.
        Generate();
    }

    public int Generate()
    {
        return _db.InTransaction((c, t) =>
        {
            var today = Iso.Today(_clock);
            // The horizon is today plus 90 days. Occurrences after it are produced by later calls
            // as the date advances.
            var horizon = DateOnly.ParseExact(today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).AddDays(90);
            var now = Iso.Now(_clock);
            var count = 0;
            foreach (var s in c.Query<Series>("SELECT * FROM admin_series WHERE active=1", transaction: t))
            {
                // The template row is read without an owner filter, because generation is not tied
                // to a caller.
                var template = c.QuerySingle<AdminPayment>("SELECT * FROM admin_payments WHERE id=@id", new { id = s.TemplateId }, t);
                var anchor = DateOnly.ParseExact(s.AnchorDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                var months = Months(s.Recurrence);
                if (months == 0)
                {
                    continue;
                }
                for (var i = 1; ; i++)
                {
                    // Each date is computed from the anchor rather than from the previous
                    // occurrence, so month-end clamping does not drift. A monthly series anchored
                    // on the 31st gives the 30th in 30-day months but still gives the 31st in
                    // 31-day months. The checked multiplication throws instead of wrapping.
                    var due = anchor.AddMonths(checked(months * i));
                    if (due > horizon)
                    {
                        break;
                    }
                    // Execute returns the affected row count, so an ignored insert adds nothing to
                    // the returned count. Occurrences copy the template's owner, so personal
                    // series stay personal.
                    count += c.Execute(@"INSERT OR IGNORE INTO admin_payments(category,description,counterpart,amount_cents,due_date,recurrence,site_code,notes,owner_id,series_id,created_at,updated_at)
 VALUES(@Category,@Description,@Counterpart,@AmountCents,@due,@Recurrence,@SiteCode,@Notes,@OwnerId,@series,@now,@now)", new { template.Category, template.Description, template.Counterpart, template.AmountCents, due = due.ToString("yyyy-MM-dd"), template.Recurrence, template.SiteCode, template.Notes, template.OwnerId, series = s.Id, now }, t);
                }
            }
            // Marks only unpaid or partial rows whose due date is before today. Status and version
            // change here, so a caller holding an old version will conflict afterwards.
            c.Execute("UPDATE admin_payments SET status='scaduto',updated_at=@now,version=version+1 WHERE status IN('da_pagare','parziale') AND due_date<@today", new { now, today }, t);
            return count;
        });
    }

    public AdminPaymentDto Pay(long id, AdminPaymentPayRequest r, Principal p, Actor actor)
    {
        p.Require(Permission.AdminArea);
        var now = Iso.Now(_clock);
        // The audit row and change record share the transaction with the payment itself. The
        // notifier runs only after the transaction returns.
        var (dto, change) = _db.InTransaction((c, t) =>
        {
            var result = PayInTransaction(c, t, id, r, p, now, null);
            StoreHelpers.Audit(c, t, actor, now, "pay", "admin_payment", id, null, new { r.AmountCents });
            return (result, StoreHelpers.Change(c, t, now, "admin_payment", id, "update"));
        });
        _notifier.Publish(change);
        return dto;
    }

    /// <summary>
    /// Also callable inside a caller's transaction with a bank transaction id. That id takes part
    /// in the replay comparison.
    /// </summary>
    internal static AdminPaymentDto PayInTransaction(IDbConnection c, IDbTransaction? t, long id, AdminPaymentPayRequest r, Principal p, string now, long? transactionId)
    {
        var payment = RequirePayment(c, t, id, p);
        // Without a client request id, a fresh GUID is used, so such calls can never be recognised
        // as retries.
        var requestId = StoreHelpers.Clean(r.RequestId) ?? Guid.NewGuid().ToString("N");
        var paidAt = StoreHelpers.Clean(r.PaidAt) ?? Iso.BusinessDate(Iso.Parse(now));
        new Validator().Positive((double)r.AmountCents, "Importo pagato").Must(Iso.IsBusinessDate(paidAt), "Data pagamento non valida.").Require(requestId, "Identificativo pagamento", 120).ThrowIfInvalid();
        var existing = c.QuerySingleOrDefault<Event>("SELECT * FROM admin_payment_events WHERE request_id=@key", new { key = requestId }, t);
        if (existing != null)
        {
            // The replay check runs before the version check because the first attempt already
            // incremented the version. An identical retry returns the current row without writing.
            // Any differing field on a reused id is rejected.
            return existing.PaymentId == id && existing.AmountCents == r.AmountCents && existing.BankTransactionId == transactionId && existing.OperatorId == p.OperatorId
? ToDto(payment)
: throw new ValidationException("Identificativo già utilizzato per un altro pagamento.");
        }
        StoreHelpers.EnsureVersion(r.ExpectedVersion, payment.Version, "La scadenza");
        // Example: for amount 10000 with 6000 paid, a payment of 4000 gives 10000 and status
        // "pagato", 3000 gives 9000 and "parziale", and 5000 gives 11000 and is rejected.
        var paidCents = checked(payment.PaidCents + r.AmountCents);
        if (paidCents > payment.AmountCents)
        {
            throw new ValidationException("Il pagamento supera il residuo della scadenza.");
        }
        c.Execute("INSERT INTO admin_payment_events(payment_id,amount_cents,paid_at,note,bank_transaction_id,request_id,operator_id,created_at) VALUES(@id,@AmountCents,@paidAt,@Notes,@transactionId,@key,@op,@now)", new { id, r.AmountCents, paidAt, r.Notes, transactionId, key = requestId, op = p.OperatorId, now }, t);
        c.Execute("UPDATE admin_payments SET paid_cents=@paid,paid_at=@paidAt,status=@status,updated_at=@now,version=version+1 WHERE id=@id", new { id, paid = paidCents, paidAt, status = paidCents == payment.AmountCents ? "pagato" : "parziale", now }, t);
        return ToDto(c.QuerySingle<AdminPayment>("SELECT * FROM admin_payments WHERE id=@id", new { id }, t));
    }

    public AdminPaymentDto VoidPayment(long paymentId, long eventId, PaymentVoidRequest r, Principal p, Actor actor)
    {
        // Both fields are validated before the transaction starts, so invalid input never opens
        // one.
        new Validator().Require(r.RequestId, "Identificativo revoca", 120)
.Require(r.Reason, "Motivo revoca", 500).ThrowIfInvalid();
        var now = Iso.Now(_clock);
        var result = _db.InTransaction((c, t) =>
        {
            var payment = RequirePayment(c, t, paymentId, p);
            var e = c.QuerySingleOrDefault<Event>("SELECT * FROM admin_payment_events WHERE id=@eventId AND payment_id=@paymentId", new { eventId, paymentId }, t) ?? throw new NotFoundException("Pagamento non trovato.");
            // The request object is the parameter source, so @RequestId binds from its property. A
            // reused void id returns the current state with no change event only when it names the
            // same event.
            var existingRevocation = c.ExecuteScalar<long?>("SELECT event_id FROM admin_payment_voids WHERE request_id=@RequestId", r, t);
            if (existingRevocation != null)
            {
                return existingRevocation == eventId ? (dto: ToDto(payment), change: (ChangeEvent?)null) : throw new ValidationException("Identificativo di revoca già utilizzato.");
            }
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM admin_payment_voids WHERE event_id=@eventId", new { eventId }, t) > 0)
            {
                throw new ValidationException("Pagamento già revocato.");
            }
            StoreHelpers.EnsureVersion(r.ExpectedVersion, payment.Version, "La scadenza");
            // Example: for amount 10000 fully paid, voiding a 4000 event leaves 6000. That becomes
            // "parziale" if the due date is today or later, and "scaduto" if it has passed.
            var paid = payment.PaidCents - e.AmountCents;
            if (paid < 0)
            {
                throw new ValidationException("Storico pagamenti incoerente: riconciliare la scadenza.");
            }
            // The void row is inserted before the update below, so the NOT EXISTS there already
            // excludes the voided event when it picks the latest remaining paid_at.
            c.Execute("INSERT INTO admin_payment_voids(event_id,request_id,reason,operator_id,created_at) VALUES(@eventId,@RequestId,@Reason,@op,@now)", new { eventId, r.RequestId, r.Reason, op = p.OperatorId, now }, t);
            var status = paid >= payment.AmountCents ? "pagato" : string.CompareOrdinal(payment.DueDate, Iso.Today(_clock)) < 0 ? "scaduto" : paid > 0 ? "parziale" : "da_pagare";
            // paid_at is cleared when nothing remains paid. Otherwise it takes the latest paid_at
            // among events that are not voided, and COALESCE keeps the old value if none is found.
            c.Execute("UPDATE admin_payments SET paid_cents=@paid,paid_at=CASE WHEN @paid=0 THEN NULL ELSE COALESCE((SELECT MAX(e.paid_at) FROM admin_payment_events e WHERE e.payment_id=@paymentId AND NOT EXISTS(SELECT 1 FROM admin_payment_voids v WHERE v.event_id=e.id)),paid_at) END,status=@status,updated_at=@now,version=version+1 WHERE id=@paymentId", new
            {
                paymentId, paid, status, now
            }, t);
            StoreHelpers.Audit(c, t, actor, now, "void_payment", "admin_payment", paymentId, null, new { eventId, r.Reason });
            return (dto: ToDto(RequirePayment(c, t, paymentId, p)), change: (ChangeEvent?)StoreHelpers.Change(c, t, now, "admin_payment", paymentId, "update"));
        });
        if (result.change != null)
        {
            _notifier.Publish(result.change);
        }
        return result.dto;
    }

    public IReadOnlyList<PaymentEventDto> History(long id, Principal p)
    {
        return _db.Read(c =>
        {
            RequirePayment(c, null, id, p);
            // The left join keeps every event. voided_at and void_reason are null for events that
            // have not been voided, and the rows come in insertion order.
            return c.Query<Event>("SELECT e.*,v.created_at voided_at,v.reason void_reason FROM admin_payment_events e LEFT JOIN admin_payment_voids v ON v.event_id=e.id WHERE e.payment_id=@id ORDER BY e.id", new { id }).Select(x => new PaymentEventDto(x.Id, x.PaymentId, x.AmountCents, x.PaidAt, x.Note, x.BankTransactionId, x.OperatorId, x.VoidedAt, x.VoidReason, x.RequestId)).ToList();
        });
    }

    public IReadOnlyList<PaymentReminderDto> Reminders(Principal p)
    {
        var today = DateOnly.ParseExact(Iso.Today(_clock), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // With no lower bound, overdue rows are included along with those due within 30 days. Only
        // rows with a remaining balance count, and the reminder shows that remainder rather than
        // the full amount.
        return List(null, null, null, today.AddDays(30).ToString("yyyy-MM-dd"), p).Where(x => x.PaidCents < x.AmountCents).Select(x =>
        {
            var days = DateOnly.ParseExact(x.DueDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).DayNumber - today.DayNumber;
            // Example: -2 days gives "scaduta", 0 or 1 gives "entro 1 giorno", 5 gives "entro 7
            // giorni", and 20 gives "entro 30 giorni".
            return new PaymentReminderDto(x.Id, x.Description, x.DueDate, x.AmountCents - x.PaidCents, days, days < 0 ? "scaduta" : days <= 1 ? "entro 1 giorno" : days <= 7 ? "entro 7 giorni" : days <= 15 ? "entro 15 giorni" : "entro 30 giorni");
        }).ToList();
    }

    /// <summary>
    /// Overdue reminders have negative days, so they are counted together with those due within a
    /// week.
    /// </summary>
    public int PendingCount(Principal p) => Reminders(p).Count(x => x.DaysUntilDue <= 7);

    /// <summary>
    /// AddMonths clamps to the month's last day. An unknown recurrence maps to zero months and
    /// returns the same date.
    /// </summary>
    public static string NextDueDate(string date, string recurrence)
    {
        var d = DateOnly.ParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        d = d.AddMonths(Months(recurrence));
        return d.ToString("yyyy-MM-dd");
    }
    /// <summary>
    /// Any unlisted value, including "nessuna", maps to 0. Generate skips series with that value.
    /// </summary>
    private static int Months(string r) => r switch
    {
        "mensile" => 1, "bimestrale" => 2, "trimestrale" => 3, "semestrale" => 6, "annuale" => 12, _ => 0
    };

    private sealed class Series { public long Id { get; set; } public long TemplateId { get; set; } public string AnchorDate { get; set; } = ""; public string Recurrence { get; set; } = ""; }
    /// <summary>
    /// VoidedAt and VoidReason are selected only by History's join. Other queries read just the
    /// event table, so these stay null there.
    /// </summary>
    private sealed class Event { public long Id { get; set; } public long PaymentId { get; set; } public long AmountCents { get; set; } public string PaidAt { get; set; } = ""; public string? Note { get; set; } public long? BankTransactionId { get; set; } public long OperatorId { get; set; } public string? VoidedAt { get; set; } public string? VoidReason { get; set; } public string? RequestId { get; set; } }
}
