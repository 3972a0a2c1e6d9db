/*
 * Stores telecom offers and the telecom cases built on them in SQLite through Dapper, and adds
 * commission rules on top. Each offer or case save runs in one transaction that validates, writes,
 * re-reads the row and records an audit entry. Case saves also work out commission amounts and
 * take a commission snapshot inside that transaction, then publish a change event once it has
 * returned. Reads collect case ids first and then hydrate them all through LoadMany. The
 * commission report groups ledger rows by local month, site and operator, and hides company totals
 * from principals without edit permission.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>Telecom sales: catalogue offers and SIM/device cases tied to a sale.</summary>
public sealed class TelecomStore
{
    /// <summary>
    /// Wraps every query: Read for lookups and InTransaction for writes that must succeed or fail
    /// together.
    /// </summary>
    private readonly SqliteDatabase db;
    /// <summary>
    /// Supplies the timestamp for created_at, updated_at, activated_at and audit entries, so one
    /// save uses a single instant.
    /// </summary>
    private readonly IClock clock;
    /// <summary>
    /// Gets one change event per case save, only after the transaction has returned.
    /// </summary>
    private readonly IChangeNotifier notifier;

    public TelecomStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier)
    {
        this.db = db;
        this.clock = clock;
        this.notifier = notifier;
    }

    // --- Offers -------------------------------------------------------------

    public IReadOnlyList<TelecomOfferDto> Offers(bool includeInactive) => db.Read(c =>
        c.Query<TelecomOffer>(includeInactive
            ? "SELECT * FROM telecom_offers ORDER BY carrier, name"
            : "SELECT * FROM telecom_offers WHERE active = 1 ORDER BY carrier, name").Select(ToDto).ToList());

    /// <summary>
    /// Copies every offer column, Version included, so clients can send it back as ExpectedVersion
    /// on the next save.
    /// </summary>
    public static TelecomOfferDto ToDto(TelecomOffer o) => new(o.Id, o.Carrier, o.Name, o.Kind, o.MonthlyCents,
        o.ActivationCents, o.CommissionCents, o.CommissionPercent, o.Notes, o.ValidFrom, o.ValidTo, o.Active, o.Version);

    /// <summary>
    /// Passing a null id inserts a new offer and a non-null id updates that one. Either way the
    /// saved row is read back, audited and returned.
    /// </summary>
    public TelecomOfferDto SaveOffer(long? id, TelecomOfferUpsertRequest r, Actor actor)
    {
        // Validation runs before the transaction opens, so an invalid request never touches the
        // database.
        new Validator().Require(r.Carrier, "Gestore", 80).Require(r.Name, "Nome offerta", 160).OneOf(r.Kind, TelecomKinds.All, "Tipo")
            .ThrowIfInvalid();
        var now = Iso.Now(clock);
        return db.InTransaction(
            (c, t) =>
            {
                // Serves as the parameter object for both the INSERT and the UPDATE. It carries
                // now and id as well, and Active becomes 1 or 0 for the integer column.
                var values = new
                {
                    r.Carrier,
                    r.Name,
                    r.Kind,
                    r.MonthlyCents,
                    r.ActivationCents,
                    r.CommissionCents,
                    r.CommissionPercent,
                    Notes = StoreHelpers.Clean(r.Notes),
                    r.ValidFrom,
                    r.ValidTo,
                    Active = r.Active ? 1 : 0,
                    now,
                    id
                };
                long resultId;
                if (id is null)
                {
                    // The insert and last_insert_rowid() run as one batch on the same connection
                    // and transaction, so the returned id is this row's.
                    resultId = c.ExecuteScalar<long>(
                        "INSERT INTO telecom_offers(carrier, name, kind, monthly_cents, activation_cents, commission_cents, commission_percent, notes, valid_from, valid_to, active, created_at, updated_at) " +
                        "VALUES (@Carrier, @Name, @Kind, @MonthlyCents, @ActivationCents, @CommissionCents, @CommissionPercent, @Notes, @ValidFrom, @ValidTo, @Active, @now, @now); " +
                        "SELECT last_insert_rowid();", values, t);
                }
                else
                {
                    // A missing offer raises NotFoundException before any write. The version check
                    // runs against the row as it is stored.
                    var current = c.QuerySingleOrDefault<TelecomOffer>("SELECT * FROM telecom_offers WHERE id = @id", new { id }, t)
                                  ?? throw new NotFoundException("Offerta non trovata.");
                    StoreHelpers.EnsureVersion(r.ExpectedVersion, current.Version, "L'offerta");
                    resultId = id.Value;
                    // Incrementing version here is what makes an ExpectedVersion held by any other
                    // caller stale.
                    c.Execute(
                        "UPDATE telecom_offers SET carrier = @Carrier, name = @Name, kind = @Kind, monthly_cents = @MonthlyCents, activation_cents = @ActivationCents, commission_cents = @CommissionCents, commission_percent = @CommissionPercent, " +
                        "notes = @Notes, valid_from = @ValidFrom, valid_to = @ValidTo, active = @Active, updated_at = @now, version = version + 1 WHERE id = @id", values, t);
                }
                // Reads the row back so that defaults and the new version appear in both the audit
                // entry and the return value.
                var saved = c.QuerySingle<TelecomOffer>("SELECT * FROM telecom_offers WHERE id = @id", new { id = resultId }, t);
                StoreHelpers.Audit(c, t, actor, now, id is null ? "create" : "update", "telecom_offer", resultId, null, ToDto(saved));
                return ToDto(saved);
            }, false);
    }

    // --- Cases --------------------------------------------------------------

    public TelecomCaseDto? Get(long id) => db.Read(c => LoadMany(c, null, new[] { id }).FirstOrDefault());

    /// <summary>Redacts margins for roles without read access: they only see their own operator share.</summary>
    public static TelecomCaseDto Mask(TelecomCaseDto dto, Principal principal)
    {
        // Principals with edit permission see the DTO unchanged. Everyone else loses the
        // commission base and total. They keep the operator share only when the case's OperatorId
        // equals their own.
        if (principal.Has(Permission.TelecomEdit)) return dto;
        return dto with
        {
            CommissionBaseCents = null,
            CommissionCents = null,
            OperatorCommissionCents = dto.OperatorId == principal.OperatorId ? dto.OperatorCommissionCents : null
        };
    }

    /// <summary>
    /// Newest cases come first, and limit is clamped to 1–5000, so 0 becomes 1 and 10000 becomes
    /// 5000. A blank query disables the text filter. Otherwise customer name, phone, SIM serial,
    /// carrier and offer name are all matched against the StoreHelpers.Like pattern.
    /// </summary>
    public IReadOnlyList<TelecomCaseDto> List(string? siteCode, string? status, string? query, long? operatorId, int limit = 500)
        => db.Read(c =>
        {
            var rows = c.Query<long>(
                "SELECT tc.id FROM telecom_cases tc LEFT JOIN customers cu ON cu.id = tc.customer_id WHERE (@site IS NULL OR tc.site_code = @site) AND (@status IS NULL OR tc.status = @status) AND (@op IS NULL OR tc.operator_id = @op)\r\n" +
                "            AND (@like IS NULL OR cu.name LIKE @like COLLATE NOCASE OR tc.phone_number LIKE @like OR tc.sim_serial LIKE @like OR tc.carrier LIKE @like COLLATE NOCASE OR tc.offer_name LIKE @like COLLATE NOCASE) ORDER BY tc.id DESC LIMIT @limit",
                new { site = siteCode, status, op = operatorId, like = string.IsNullOrWhiteSpace(query) ? null : StoreHelpers.Like(query!), limit = Math.Clamp(limit, 1, 5000) }).ToList();
            // LoadMany keeps the id order, so the descending-id sort holds in the result.
            return LoadMany(c, null, rows);
        });

    /// <summary>
    /// Uses the same filters as List, but pages the results. Page is at least 1 and pageSize is
    /// clamped to 1–100.
    /// </summary>
    public Page<TelecomCaseDto> Search(string? siteCode, string? status, string? query, long? operatorId, int page = 1, int pageSize = 100)
        => db.Read(c =>
        {
            page = Math.Max(1, page);
            pageSize = Math.Clamp(pageSize, 1, 100);
            // The offset is computed as a long. For example, page 3 with pageSize 100 gives offset
            // 200.
            var p = new { site = siteCode, status, op = operatorId, like = string.IsNullOrWhiteSpace(query) ? null : StoreHelpers.Like(query!), pageSize, offset = (page - 1L) * pageSize };
            var rows = c.Query<long>(
                "SELECT tc.id FROM telecom_cases tc LEFT JOIN customers cu ON cu.id=tc.customer_id\r\n" +
                "WHERE (@site IS NULL OR tc.site_code=@site) AND (@status IS NULL OR tc.status=@status) AND (@op IS NULL OR tc.operator_id=@op)\r\n" +
                "AND (@like IS NULL OR cu.name LIKE @like COLLATE NOCASE OR tc.phone_number LIKE @like OR tc.sim_serial LIKE @like OR tc.carrier LIKE @like COLLATE NOCASE OR tc.offer_name LIKE @like COLLATE NOCASE) ORDER BY tc.id DESC LIMIT @pageSize OFFSET @offset", p).ToArray();
            // Repeats the page query's WHERE clause without LIMIT/OFFSET, so total counts every
            // match and not only the current page.
            var total = c.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM telecom_cases tc LEFT JOIN customers cu ON cu.id=tc.customer_id\r\n" +
                "WHERE (@site IS NULL OR tc.site_code=@site) AND (@status IS NULL OR tc.status=@status) AND (@op IS NULL OR tc.operator_id=@op)\r\n" +
                "AND (@like IS NULL OR cu.name LIKE @like COLLATE NOCASE OR tc.phone_number LIKE @like OR tc.sim_serial LIKE @like OR tc.carrier LIKE @like COLLATE NOCASE OR tc.offer_name LIKE @like COLLATE NOCASE)", p);
            return new Page<TelecomCaseDto>(LoadMany(c, null, rows), total, page, pageSize);
        });

    /// <summary>
    /// The change event is published only after InTransaction returns normally. If the save throws,
    /// nothing is published.
    /// </summary>
    public TelecomCaseDto Save(long? id, TelecomCaseUpsertRequest r, Principal principal, Actor actor)
    {
        var result = db.InTransaction((c, t) => SaveInTransaction(c, t, id, r, principal, actor, Iso.Now(clock)), false);
        notifier.Publish(result.Change);
        return result.Dto;
    }

    /// <summary>
    /// Does the whole case upsert on a caller's connection and transaction, so it can run inside a
    /// larger unit of work. It returns the reloaded DTO and the change event. Publishing that event
    /// is left to the caller.
    /// </summary>
    internal static (TelecomCaseDto Dto, ChangeEvent Change) SaveInTransaction(IDbConnection c, IDbTransaction t, long? id, TelecomCaseUpsertRequest r, Principal principal, Actor actor, string now)
    {
        // Checks permission and site access against the requested site before any validation or
        // read.
        principal.Require(Permission.TelecomEdit);
        principal.RequireSite(r.SiteCode);
        // Every case except a "bozza" draft needs a customer. Installments may be null or
        // positive, but not zero.
        new Validator()
            .OneOf(r.SiteCode, SiteCodes.All, "Sede")
            .Require(r.Carrier, "Gestore", 80)
            .OneOf(r.Kind, TelecomKinds.All, "Tipo")
            .OneOf(r.Operation, TelecomOperations.All, "Operazione")
            .OneOf(r.Status, TelecomCaseStatus.All, "Stato")
            .NonNegative(r.UpfrontCents, "Anticipo")
            .Must(r.Installments is null or > 0, "Numero rate non valido.")
            .Must(r.CustomerId.HasValue || r.Status == "bozza", "Indicare il cliente per inviare la pratica.")
            .ThrowIfInvalid();
        // Optional dates are checked only when they are present. A null simply clears the stored
        // value later on.
        if (r.ContractEnd is not null && !Iso.IsBusinessDate(r.ContractEnd))
            throw new ValidationException("Fine vincolo non valida.");
        if (r.CallbackAt is not null && !Iso.IsBusinessDate(r.CallbackAt))
            throw new ValidationException("Data richiamo non valida.");

        // Once a case is attached to a sale its parent link never changes, so an edit can
        // never orphan the sale.
        var existing = id is null ? null : c.QuerySingleOrDefault<TelecomCase>("SELECT * FROM telecom_cases WHERE id=@id", new { id }, t)
                                           ?? throw new NotFoundException("Pratica non trovata.");
        if (existing is not null)
        {
            // For an update, the principal must also have access to the case's current site, so a
            // request naming a permitted site cannot edit a case held elsewhere.
            principal.RequireSite(existing.SiteCode);
            // A case with no sale can still be attached to one. Once SaleId is set, any request
            // carrying a different value, null included, is rejected.
            if (existing.SaleId is not null && r.SaleId != existing.SaleId) throw new ValidationException("Non modificare il collegamento alla vendita.");
        }
        if (!principal.Has(Permission.TelecomEdit) && (r.CommissionCents is not null || r.CommissionBaseCents is not null))
            throw new ForbiddenException("Le provvigioni sono riservate all'amministrazione.");
        // An unknown OfferId gives a null offer rather than an error. The case then gets no offer
        // name or commission from the catalogue.
        var offer = r.OfferId is null ? null : c.QuerySingleOrDefault<TelecomOffer>("SELECT * FROM telecom_offers WHERE id = @id", new { id = r.OfferId }, t);
        var editing = principal.Has(Permission.TelecomEdit);
        var existingBase = id is null ? (long?)null : c.ExecuteScalar<long?>("SELECT commission_base_cents FROM telecom_cases WHERE id = @id", new { id }, t);
        var storedCommission = id is null ? (long?)null : c.ExecuteScalar<long?>("SELECT commission_cents FROM telecom_cases WHERE id = @id", new { id }, t);
        var autoBase = editing ? r.CommissionBaseCents : existingBase;
        // An existing case keeps its stored commission. A new one takes the explicit request
        // amount first, then the offer's flat cents, then base × offer percent. For example, a
        // 20000-cent base at 10 percent gives 2000 cents after Money.RoundCents.
        long? autoCents = existing is not null ? existing.CommissionCents
            : editing ? r.CommissionCents ?? (offer?.CommissionCents) ?? (offer?.CommissionPercent is { } p && r.CommissionBaseCents is { } b ? Money.RoundCents(b * (decimal)p / 100m) : null)
              : storedCommission ?? offer?.CommissionCents ?? (offer?.CommissionPercent is { } p2 && autoBase is { } b2 ? Money.RoundCents(b2 * (decimal)p2 / 100m) : null);
        r = r with { CommissionBaseCents = autoBase };
        // The operator share is also frozen for existing cases. For a new case it is commission ×
        // setting percent. With the default 5 percent, 2000 cents gives 100.
        long? operatorShare = existing is not null ? existing.OperatorCommissionCents
            : autoCents is not null ? Money.RoundCents(autoCents.Value * (decimal)OperatorSharePercent(c, t) / 100m) : null;
        // Free-text fields go through StoreHelpers.Clean. OfferName falls back to the catalogue
        // name when the cleaned request value is null.
        var values = new
        {
            id,
            now,
            r.SiteCode,
            r.CustomerId,
            r.SaleId,
            r.Carrier,
            r.OfferId,
            OfferName = StoreHelpers.Clean(r.OfferName) ?? offer?.Name,
            r.Kind,
            r.Operation,
            PhoneNumber = StoreHelpers.Clean(r.PhoneNumber),
            SimSerial = StoreHelpers.Clean(r.SimSerial),
            r.DeviceProductId,
            r.DeviceSerialUnitId,
            r.Installments,
            r.InstallmentCents,
            r.UpfrontCents,
            PaymentMethod = StoreHelpers.Clean(r.PaymentMethod),
            r.Status,
            r.CommissionBaseCents,
            commission = autoCents,
            operatorShare,
            ExternalRef = StoreHelpers.Clean(r.ExternalRef),
            Notes = StoreHelpers.Clean(r.Notes),
            activated = r.Status == "attiva" ? now : null
        };
        // DynamicParameters lets the insert branch add @op without changing the shared values
        // object.
        var parameters = new DynamicParameters(values);
        long resultId;
        if (id is null)
        {
            // The case's operator is the one who creates it. The UPDATE has no operator_id column,
            // so editing never reassigns it.
            parameters.Add("op", principal.OperatorId);
            resultId = c.ExecuteScalar<long>(
                "INSERT INTO telecom_cases(site_code, customer_id, sale_id, carrier, offer_id, offer_name, kind, operation, phone_number, sim_serial, device_product_id, device_serial_unit_id, installments, installment_cents, upfront_cents, payment_method, status, commission_base_cents, commission_cents, operator_commission_cents, operator_id, external_ref, notes, activated_at, created_at, updated_at)\r\n" +
                "                    VALUES (@SiteCode, @CustomerId, @SaleId, @Carrier, @OfferId, @OfferName, @Kind, @Operation, @PhoneNumber, @SimSerial, @DeviceProductId, @DeviceSerialUnitId, @Installments, @InstallmentCents, @UpfrontCents, @PaymentMethod, @Status, @CommissionBaseCents, @commission, @operatorShare, @op, @ExternalRef, @Notes, @activated, @now, @now); SELECT last_insert_rowid();",
                parameters, t);
        }
        else
        {
            // Re-reads the row for its current version. A stale ExpectedVersion stops the update
            // before any write.
            var current = c.QuerySingleOrDefault<TelecomCase>("SELECT * FROM telecom_cases WHERE id = @id", new { id }, t) ?? throw new NotFoundException("Pratica non trovata.");
            StoreHelpers.EnsureVersion(r.ExpectedVersion, current.Version, "La pratica");
            // Cases in "stornata" or "annullata" status can be edited only by an admin. This check
            // uses the stored status, not the requested one.
            if (current.Status is "stornata" or "annullata" && !principal.IsAdmin)
                throw new ValidationException("La pratica è chiusa.");
            resultId = id.Value;
            // COALESCE keeps the first activation time. A case set to "attiva" again, or moved
            // away from it, keeps its original activated_at.
            c.Execute(
                "UPDATE telecom_cases SET site_code = @SiteCode, customer_id = @CustomerId, sale_id = @SaleId, carrier = @Carrier, offer_id = @OfferId, offer_name = @OfferName, kind = @Kind, operation = @Operation, phone_number = @PhoneNumber, sim_serial = @SimSerial, device_product_id = @DeviceProductId, device_serial_unit_id = @DeviceSerialUnitId,\r\n" +
                "                    installments = @Installments, installment_cents = @InstallmentCents, upfront_cents = @UpfrontCents, payment_method = @PaymentMethod, status = @Status, commission_base_cents = @CommissionBaseCents, commission_cents = @commission, operator_commission_cents = @operatorShare, external_ref = @ExternalRef, notes = @Notes,\r\n" +
                "                    activated_at = COALESCE(activated_at, @activated), updated_at = @now, version = version + 1 WHERE id = @id", parameters, t);
        }
        // Writes these four columns in a second statement for both insert and update, in the same
        // transaction. Null values clear them.
        c.Execute("UPDATE telecom_cases SET old_sim_serial=@OldSimSerial,origin_carrier=@OriginCarrier,contract_end=@ContractEnd,callback_at=@CallbackAt WHERE id=@caseId",
            new { caseId = resultId, r.OldSimSerial, r.OriginCarrier, r.ContractEnd, r.CallbackAt }, t);
        // Called on every save, with the commission, the current share percent, the offer version
        // if there is one, and the status.
        CommissionStore.EnsureSnapshot(c, t, resultId, autoCents, OperatorSharePercent(c, t), offer?.Version, r.Status, principal, now);
        // Passes the open transaction so the reload sees the uncommitted row.
        var dto = LoadMany(c, t, new[] { resultId }).First();
        // The audit actor takes the principal's OperatorId. The audit payload holds only status,
        // carrier and commission.
        StoreHelpers.Audit(c, t, actor with { OperatorId = principal.OperatorId }, now, id is null ? "create" : "update", "telecom_case", resultId, null,
            new { dto.Status, dto.Carrier, dto.CommissionCents });
        return (dto, StoreHelpers.Change(c, t, now, "telecom_case", resultId, id is null ? "create" : "update", r.SiteCode));
    }

    /// <summary>The operator's configurable share of the commission, read from settings; defaults to 5 percent.</summary>
    public static double OperatorSharePercent(IDbConnection c, IDbTransaction t)
    {
        // Reads a single settings row. A missing row or a value that does not parse falls back to
        // 5.
        var raw = c.ExecuteScalar<string?>("SELECT value_json FROM settings WHERE key = 'telecom.operator_share_percent'", null, t);
        // Trimming quotes lets both 7.5 and "7.5" as JSON parse. Invariant culture keeps the
        // decimal point independent of the server locale.
        return double.TryParse(raw?.Trim('"'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 5d;
    }

    /// <summary>Position report: cases in the period grouped by local month, site and operator. The
    /// administration sees commercial totals; an operator sees only the share of their own cases.</summary>
    public IReadOnlyList<CommissionSummaryDto> Commissions(string? siteCode, long? operatorId, string from, string to, Principal principal)
        => db.Read(c =>
        {
            // Pratiche create nell'intervallo locale [from 00:00, to 23:59]: conversione verso UTC.
            if (!Iso.IsBusinessDate(from) || !Iso.IsBusinessDate(to) || string.CompareOrdinal(from, to) > 0)
            {
                // The period must be two valid business dates with from not after to. The dates
                // are compared ordinally as strings.
                throw new ValidationException("Periodo non valido.");
            }

            // Without edit permission, any requested operator or site filter is replaced by the
            // principal's own, so operators see only their own cases.
            if (!principal.Has(Permission.TelecomEdit))
            {
                operatorId = principal.OperatorId;
                siteCode = principal.SiteCode;
            }
            // Converts the local day range to UTC instants. The end is exclusive, so cases created
            // at any time on the last day are still included.
            var start = Iso.BusinessDayUtc(from).FromUtc;
            var end = Iso.BusinessDayUtc(to).ToUtcExclusive;
            // Yields one row per ledger entry joined to its case, filtered on the case's creation
            // time. Cases with no ledger entry are left out.
            var rows = c.Query<CommissionRollup>(
                "SELECT tc.created_at,tc.site_code,tc.operator_id,o.display_name operator_name,\r\n" +
                "            l.estimated_cents,l.confirmed_cents,l.paid_cents,l.reversed_cents,l.share_percent\r\n" +
                "            FROM telecom_cases tc JOIN commission_ledger l ON l.case_id=tc.id LEFT JOIN operators o ON o.id=tc.operator_id\r\n" +
                "            WHERE tc.created_at>=@start AND tc.created_at<@end AND (@site IS NULL OR tc.site_code=@site) AND (@op IS NULL OR tc.operator_id=@op)",
                new { start, end, site = siteCode, op = operatorId });
            // The period key is the year-month prefix of the case's local business date. Rows from
            // the same operator and site in that month share a group.
            return rows.GroupBy(x => new
            {
                Period = Iso.BusinessDate(Iso.Parse(x.CreatedAt)).Substring(0, 7),
                x.SiteCode,
                x.OperatorId,
                x.OperatorName
            }).OrderByDescending(g => g.Key.Period).ThenBy(g => g.Key.SiteCode)
              .Select(g =>
              {
                  // Each row's amount × its frozen percent is summed as a decimal, and only the
                  // total is rounded, away from zero. For example, two 10-cent rows at 5 percent
                  // give 0.5 + 0.5 = 1, where rounding each row would give 2.
                  static long share(Func<CommissionRollup, long> value, IGrouping<object, CommissionRollup> all) => (long)decimal.Round(all.Sum(x => value(x) * x.SharePercent / 100m), 0, MidpointRounding.AwayFromZero);
                  var confirmed = share(x => x.ConfirmedCents, g);
                  // Principals without edit permission get null for the raw confirmed total. The
                  // single share percent is reported only when every row in the group has the same
                  // one, and is otherwise null.
                  return new CommissionSummaryDto(g.Key.Period, g.Key.SiteCode, g.Key.OperatorId, g.Key.OperatorName, g.Count(),
                      principal.Has(Permission.TelecomEdit) ? g.Sum(x => x.ConfirmedCents) : null,
                      confirmed,
                      g.Select(x => x.SharePercent).Distinct().Count() == 1 ? (double)g.First().SharePercent : null,
                      "Regola aggregate-month-site-operator-v1: percentuale congelata per pratica, arrotondamento commerciale sulla somma mensile per sede e operatore, calendario Europe/Rome. Quote per pratica indicative; liquidazione dal riepilogo.",
                      share(x => x.EstimatedCents ?? 0, g), confirmed, share(x => x.PaidCents, g), share(x => x.ReversedCents, g));
              }).ToList();
        });

    /// <summary>
    /// Hydrates cases in the order of the ids passed in, with customer, device and operator names
    /// joined. Ids with no row are dropped, and an empty list returns without running a query.
    /// </summary>
    internal static IReadOnlyList<TelecomCaseDto> LoadMany(IDbConnection c, IDbTransaction? t, IReadOnlyList<long> ids)
    {
        if (ids.Count == 0) return Array.Empty<TelecomCaseDto>();
        var rows = c.Query<CaseRow>(
            "SELECT tc.*, cu.name AS customer_name, cu.tax_code AS customer_tax_code, p.description AS device_description, o.display_name AS operator_name\r\n" +
            "            FROM telecom_cases tc LEFT JOIN customers cu ON cu.id = tc.customer_id LEFT JOIN products p ON p.id = tc.device_product_id LEFT JOIN operators o ON o.id = tc.operator_id WHERE tc.id IN @ids",
            new { ids }, t).ToDictionary(x => x.Id);
        // Looks up by id through the dictionary, which restores the caller's order that SQL IN
        // does not guarantee.
        return ids.Where(rows.ContainsKey).Select(id => rows[id]).Select(x => new TelecomCaseDto(x.Id, x.SiteCode, x.CustomerId, x.CustomerName,
            x.CustomerTaxCode, x.SaleId, x.Carrier, x.OfferId, x.OfferName, x.Kind, x.Operation, x.PhoneNumber, x.SimSerial, x.DeviceProductId,
            x.DeviceDescription, x.DeviceSerialUnitId, x.Installments, x.InstallmentCents, x.UpfrontCents, x.PaymentMethod, x.Status,
            x.CommissionBaseCents, x.CommissionCents, x.OperatorCommissionCents, x.OperatorId, x.OperatorName, x.ExternalRef, x.Notes, x.ActivatedAt,
            x.CreatedAt, x.UpdatedAt, x.Version, x.OldSimSerial, x.OriginCarrier, x.ContractEnd, x.CallbackAt)).ToList();
    }

    /// <summary>
    /// The TelecomCase row plus the extra case columns and the display names brought in by
    /// LoadMany's joins.
    /// </summary>
    private sealed class CaseRow : TelecomCase
    {
        public string? OldSimSerial { get; set; }
        public string? OriginCarrier { get; set; }
        public string? ContractEnd { get; set; }
        public string? CallbackAt { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerTaxCode { get; set; }
        public string? DeviceDescription { get; set; }
        public string? OperatorName { get; set; }
    }

    /// <summary>
    /// One ledger entry with its case's date, site and operator. A null EstimatedCents counts as 0
    /// in the summaries.
    /// </summary>
    private sealed class CommissionRollup
    {
        public string CreatedAt { get; set; } = "";
        public string SiteCode { get; set; } = "";
        public long? OperatorId { get; set; }
        public string? OperatorName { get; set; }
        public long? EstimatedCents { get; set; }
        public long ConfirmedCents { get; set; }
        public long PaidCents { get; set; }
        public long ReversedCents { get; set; }
        public decimal SharePercent { get; set; }
    }
}
