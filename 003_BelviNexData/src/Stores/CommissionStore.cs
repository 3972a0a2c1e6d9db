/*
 * Keeps one commission ledger row per telecom case and a log of the events that change it.
 * EnsureSnapshot seeds the row inside a caller's transaction, Get and History read it, and Apply
 * changes it. Apply validates the action, checks for replayed request ids and the expected
 * version, then updates the totals and writes an event and an audit entry in one transaction. Read
 * is shared by all of them: it enforces site and ownership access and hides the money fields from
 * principals without TelecomCommissionsAll.
 */
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using System.Data;

namespace BelviNex.Data.Stores;

public sealed class CommissionStore
{
    private readonly SqliteDatabase db; private readonly IClock clock;
    public CommissionStore(SqliteDatabase db, IClock clock) { this.db = db; this.clock = clock; }

    /// <summary>
    /// INSERT OR IGNORE skips a row that conflicts with an existing key, so repeating the call
    /// cannot overwrite a ledger. The confirmed amount starts equal to the estimate only for an
    /// "attiva" case seeded by a principal with full commission rights. For example, 12000 under
    /// those conditions gives 12000; otherwise it gives 0, and a null amount also gives 0.
    /// </summary>
    internal static void EnsureSnapshot(IDbConnection c, IDbTransaction t, long id, long? amount, double percent, long? offerVersion, string status, Principal p, string now)
    {
        var rule = Json.Serialize(new { offerVersion, sharePercent = percent, amountAt = amount, method = "aggregate-month-site-operator-v1", source = "offerta alla registrazione" });
        var confirmed = status == "attiva" && p.Has(Permission.TelecomCommissionsAll) ? amount ?? 0 : 0;
        _ = c.Execute("INSERT OR IGNORE INTO commission_ledger(case_id,estimated_cents,confirmed_cents,share_percent,rule_json,updated_at) VALUES(@id,@amount,@confirmed,@percent,@rule,@now)", new { id, amount, confirmed, percent, rule, now }, t);
    }

    public CommissionLedgerDto Get(long id, Principal p) => db.Read(c => Read(c, null, id, p));

    public Page<CommissionEventDto> History(long id, Principal p, int page = 1, int pageSize = 50)
    {
        p.Require(Permission.TelecomCommissionsAll);
        // The page is clamped: page 0 becomes 1, and pageSize 500 becomes 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);

        return db.Read(c =>
        {
            // The result is discarded; the call only checks that the case exists and that the
            // principal can access it.
            Read(c, null, id, p);
            var parameters = new
            {
                id,
                pageSize,
                offset = (page - 1L) * pageSize
            };

            const string sql = """
SELECT e.id,e.case_id,e.action,e.amount_cents,e.reference,
       o.display_name operator_name,e.created_at
FROM commission_events e
LEFT JOIN operators o ON o.id=e.operator_id
WHERE e.case_id=@id
ORDER BY e.id DESC
LIMIT @pageSize OFFSET @offset
""";

            var items = c.Query<HistoryRow>(sql, parameters)
                         .Select(x => new CommissionEventDto(
                             x.Id,
                             x.CaseId,
                             x.Action,
                             x.AmountCents,
                             x.Reference,
                             x.OperatorName,
                             x.CreatedAt))
                         .ToArray();

            // The total counts every event for the case, not just the rows on this page.
            var total = c.ExecuteScalar<int>("SELECT COUNT(*) FROM commission_events WHERE case_id=@id", parameters);
            return new Page<CommissionEventDto>(items, total, page, pageSize);
        });
    }

    /// <summary>
    /// Checks run in this order: the case exists, the principal can access its site, and then the
    /// case belongs to the principal unless they hold TelecomCommissionsAll.
    /// </summary>
    private static CommissionLedgerDto Read(IDbConnection c, IDbTransaction? t, long id, Principal p)
    {
        var owner = c.QuerySingleOrDefault<Owner>("SELECT site_code,operator_id FROM telecom_cases WHERE id=@id", new { id }, t) ?? throw new NotFoundException("Pratica non trovata.");
        p.RequireSite(owner.SiteCode);
        var canSeeMoney = p.Has(Permission.TelecomCommissionsAll);
        if (!canSeeMoney && owner.OperatorId != p.OperatorId) throw new ForbiddenException("Compenso di un altro operatore.");
        // QuerySingle throws if the case has no ledger row.
        var l = c.QuerySingle<Ledger>("SELECT * FROM commission_ledger WHERE case_id=@id", new { id }, t);
        // A null amount counts as 0. At 12.5%, 10000 cents gives a personal share of 1250.
        long Share(long? amount) => Money.RoundCents((amount ?? 0) * (decimal)l.SharePercent / 100);
        // Restricted principals get null totals and a placeholder rule, but they always receive
        // the share values and the version.
        return new(id, canSeeMoney ? l.EstimatedCents : null, canSeeMoney ? l.ConfirmedCents : null, canSeeMoney ? l.PaidCents : null, canSeeMoney ? l.ReversedCents : null, l.SharePercent, Share(l.EstimatedCents), Share(l.ConfirmedCents), Share(l.PaidCents), Share(l.ReversedCents), canSeeMoney ? l.RuleJson : "Regola riservata; quota personale visibile.", l.Version);
    }

    public CommissionLedgerDto Apply(long id, CommissionActionRequest r, Principal p, Actor actor) => db.InTransaction((c, t) =>
    {
        p.Require(Permission.TelecomCommissionsAll);
        var v = new Validator().OneOf(r.Action, ["conferma", "pagamento", "storno"], "Operazione");
        v.Require(r.Reference, "Riferimento rendiconto", 250).Require(r.RequestId, "Identificativo", 80).NonNegative(r.AmountCents, "Importo").ThrowIfInvalid();

        // Access checks run before the idempotency lookup, so a replay cannot bypass them.
        var before = Read(c, t, id, p);

        // Reusing a request id with identical data returns the current ledger and writes nothing.
        // Reusing it with different data is rejected.
        var ex = c.QuerySingleOrDefault<Event>("SELECT * FROM commission_events WHERE request_id=@RequestId", r, t);
        if (ex is not null)
        {
            if (ex.CaseId != id || ex.Action != r.Action || ex.AmountCents != r.AmountCents || ex.Reference != r.Reference) throw new ValidationException("Identificativo già usato per un'altra operazione.");
            return before;
        }

        // The version check comes after the replay check, so a retried request is not refused as
        // stale.
        StoreHelpers.EnsureVersion(r.ExpectedVersion, before.Version, "Il compenso");

        var confirmed = before.ConfirmedCents ?? 0;
        var paid = before.PaidCents ?? 0;
        var reversed = before.ReversedCents ?? 0;
        switch (r.Action)
        {
            case "conferma":
                // Confirming replaces the confirmed total rather than adding to it, and it may not
                // drop below what has already been paid. For example, with 3000 paid, confirming
                // 2500 is rejected.
                if (r.AmountCents < paid) throw new ValidationException("Confermato inferiore al già pagato: registrare prima lo storno.");
                confirmed = r.AmountCents;
                break;
            case "pagamento":
                // The residual is confirmed minus paid. With 10000 confirmed and 4000 paid, at
                // most 6000 can be paid.
                if (paid > confirmed || r.AmountCents > confirmed - paid)
                    throw new ValidationException("Pagamento superiore al confermato residuo.");
                paid += r.AmountCents;
                break;
            case "storno":
                // A reversal moves cents from the confirmed total to the reversed total. With
                // 10000 confirmed, a reversal of 2000 leaves 8000 confirmed and 2000 reversed.
                if (r.AmountCents > confirmed) throw new ValidationException("Storno superiore al confermato.");
                if (r.AmountCents > long.MaxValue - reversed) throw new ValidationException("Totale storni fuori intervallo.");
                confirmed -= r.AmountCents;
                reversed += r.AmountCents;
                break;
        }

        var now = Iso.Now(clock);
        _ = c.Execute("INSERT INTO commission_events(case_id,action,amount_cents,reference,request_id,operator_id,created_at) VALUES(@id,@Action,@AmountCents,@Reference,@RequestId,@op,@now)", new { id, r.Action, r.AmountCents, r.Reference, r.RequestId, op = p.OperatorId, now }, t);
        // Bumping the version makes any concurrent request that still holds the old version fail
        // EnsureVersion.
        _ = c.Execute("UPDATE commission_ledger SET confirmed_cents=@confirmed,paid_cents=@paid,reversed_cents=@reversed,version=version+1,updated_at=@now WHERE case_id=@id", new { id, confirmed, paid, reversed, now }, t);
        StoreHelpers.Audit(c, t, actor, now, r.Action, "commission", id, before, r);
        // Re-reading returns the totals after the update, including the new version.
        return Read(c, t, id, p);
    }, false);

    /// <summary>
    /// These are row shapes filled by Dapper from the event query joined with operators.
    /// OperatorName is null when no operator matches.
    /// </summary>
    private sealed class HistoryRow
    {
        public long Id { get; set; }
        public long CaseId { get; set; }
        public string Action { get; set; } = "";
        public long AmountCents { get; set; }
        public string Reference { get; set; } = "";
        public string? OperatorName { get; set; }
        public string CreatedAt { get; set; } = "";
    }

    private sealed class Owner { public long? OperatorId { get; set; } public string SiteCode { get; set; } = ""; }
    private sealed class Event { public long CaseId { get; set; } public string Action { get; set; } = ""; public long AmountCents { get; set; } public string Reference { get; set; } = ""; }
    /// <summary>
    /// Only the estimate is nullable here; confirmed, paid and reversed are read as plain longs.
    /// </summary>
    private sealed class Ledger
    {
        public long? EstimatedCents { get; set; }
        public long ConfirmedCents { get; set; }
        public long PaidCents { get; set; }
        public long ReversedCents { get; set; }
        public double SharePercent { get; set; }
        public long Version { get; set; }
        public string RuleJson { get; set; } = "";
    }
}
