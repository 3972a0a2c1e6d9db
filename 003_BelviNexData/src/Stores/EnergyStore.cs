/*
 * Stores and reads energy supply cases in SQLite through Dapper. Get and List first find the
 * matching ids, then pass them to LoadMany. LoadMany fetches the case rows, with customer and
 * operator names and their attachments, in two queries and returns DTOs in the order of the ids
 * given. Save checks permissions and validates the request, then inserts or updates inside one
 * transaction. In the same transaction it reloads the case and writes an audit entry and a change
 * record, and it publishes that change only after the transaction has returned.
 */
using System.Data;
using System.Linq;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

public sealed class EnergyStore
{
    private readonly SqliteDatabase _db;
    private readonly IClock _clock;
    private readonly IChangeNotifier _notifier;

    public EnergyStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier)
    {
        _db = db;
        _clock = clock;
        _notifier = notifier;
    }

    public EnergyCaseDto? Get(long id) => _db.Read(c => LoadMany(c, null, [id]).FirstOrDefault());

    /// <summary>
    /// The search text is matched against the customer name, POD, PDR and offer provider. A blank
    /// query becomes null, which turns that filter off. The limit is clamped to 1..5000, so 10000
    /// becomes 5000 and 0 becomes 1. Ids come back newest first.
    /// </summary>
    public IReadOnlyList<EnergyCaseDto> List(string? siteCode, string? status, string? query, int limit = 500) =>
        _db.Read(c =>
        {
            var ids = c.Query<long>(
                "SELECT ec.id FROM energy_cases ec LEFT JOIN customers cu ON cu.id = ec.customer_id " +
                "WHERE (@site IS NULL OR ec.site_code = @site) AND (@status IS NULL OR ec.status = @status)\r\n" +
                "            AND (@like IS NULL OR cu.name LIKE @like COLLATE NOCASE OR ec.pod LIKE @like OR ec.pdr LIKE @like OR ec.offer_provider LIKE @like COLLATE NOCASE) " +
                "ORDER BY ec.id DESC LIMIT @limit",
                new { site = siteCode, status, like = string.IsNullOrWhiteSpace(query) ? null : StoreHelpers.Like(query), limit = Math.Clamp(limit, 1, 5000) }).ToList();
            return LoadMany(c, null, ids);
        });

    public EnergyCaseDto Save(long? id, EnergyCaseUpsertRequest r, Principal principal, Actor actor)
    {
        principal.Require(Permission.EnergyEdit);
        // This checks the site named in the request. An update also checks the stored site
        // (further down), so moving a case between sites needs access to both.
        principal.RequireSite(r.SiteCode);

        var validator = new Validator()
            .OneOf(r.SiteCode, SiteCodes.All, "Sede")
            .OneOf(r.Kind, EnergyKinds.All, "Tipo fornitura")
            .OneOf(r.Status, EnergyCaseStatus.All, "Stato");
        // The POD is not checked for gas or when it is blank. Otherwise the trimmed value must be
        // 14 or 15 characters and start with IT in any case. For example, " it123456789012 " trims
        // to 14 characters and passes, and it is stored uppercased.
        var podOk = r.Kind == "gas" || string.IsNullOrWhiteSpace(r.Pod) ||
            (r.Pod.Trim().Length is 14 or 15 && r.Pod.Trim().StartsWith("IT", StringComparison.OrdinalIgnoreCase));
        // The PDR must be exactly 14 ASCII digits unless the kind is luce or the PDR is blank. A
        // customer is required unless the status is bozza.
        validator
            .Must(podOk, "POD non valido (formato IT + 12/13 caratteri).")
            .Must(r.Kind == "luce" || string.IsNullOrWhiteSpace(r.Pdr) ||
                  (r.Pdr.Trim().Length == 14 && r.Pdr.Trim().All(char.IsAsciiDigit)), "PDR non valido (14 cifre).")
            .Must(r.CustomerId.HasValue || r.Status == "bozza", "Indicare il cliente per inviare la pratica.")
            .ThrowIfInvalid();

        // The time is taken once so that created_at, updated_at, the audit entry and the change
        // record all share the same value.
        var now = Iso.Now(_clock);
        var result = _db.InTransaction((c, t) =>
        {
            // Text fields go through StoreHelpers.Clean. The POD is uppercased after cleaning, and
            // a null result stays null. The op value is only used by the INSERT, so an update
            // never changes operator_id.
            var param = new DynamicParameters(new
            {
                id, now,
                r.SiteCode, r.CustomerId, r.Kind,
                Pod = StoreHelpers.Clean(r.Pod)?.ToUpperInvariant(), Pdr = StoreHelpers.Clean(r.Pdr),
                CurrentProvider = StoreHelpers.Clean(r.CurrentProvider),
                r.AnnualKwh, r.AnnualSmc, r.BillAmountCents,
                OfferProvider = StoreHelpers.Clean(r.OfferProvider), OfferName = StoreHelpers.Clean(r.OfferName),
                r.OfferTermsJson, r.ComparisonJson, r.EstimatedSavingCents, r.CommissionCents, r.Status,
                Deadline = StoreHelpers.Clean(r.Deadline), Notes = StoreHelpers.Clean(r.Notes),
                op = principal.OperatorId
            });
            long caseId;
            if (id is null)
            {
                // The INSERT and last_insert_rowid run in one command on the transaction, which
                // yields the new case id.
                caseId = c.ExecuteScalar<long>(
                    "INSERT INTO energy_cases(site_code, customer_id, kind, pod, pdr, current_provider, annual_kwh, annual_smc, bill_amount_cents, offer_provider, offer_name, offer_terms_json, comparison_json, estimated_saving_cents, commission_cents, status, deadline, operator_id, notes, created_at, updated_at)" +
                    "\r\n                    VALUES (@SiteCode, @CustomerId, @Kind, @Pod, @Pdr, @CurrentProvider, @AnnualKwh, @AnnualSmc, @BillAmountCents, @OfferProvider, @OfferName, @OfferTermsJson, @ComparisonJson, @EstimatedSavingCents, @CommissionCents, @Status, @Deadline, @op, @Notes, @now, @now); SELECT last_insert_rowid();",
                    param, t);
            }
            else
            {
                // The current row is read inside the transaction, and an unknown id throws
                // NotFoundException before anything is written.
                var current = c.QuerySingleOrDefault<BelviNex.Core.Domain.EnergyCase>("SELECT * FROM energy_cases WHERE id = @id", new { id }, t)
                              ?? throw new NotFoundException("Pratica non trovata.");
                principal.RequireSite(current.SiteCode);
                // The caller's expected version and the stored one go to EnsureVersion before the
                // write. The UPDATE then adds one to version, so a later save that still carries
                // the old number is compared against the new value.
                StoreHelpers.EnsureVersion(r.ExpectedVersion, current.Version, "La pratica");
                caseId = id.Value;
                c.Execute(
                    "UPDATE energy_cases SET site_code = @SiteCode, customer_id = @CustomerId, kind = @Kind, pod = @Pod, pdr = @Pdr, current_provider = @CurrentProvider, annual_kwh = @AnnualKwh, annual_smc = @AnnualSmc, bill_amount_cents = @BillAmountCents, offer_provider = @OfferProvider, offer_name = @OfferName,\r\n                    offer_terms_json = @OfferTermsJson, comparison_json = @ComparisonJson, estimated_saving_cents = @EstimatedSavingCents, commission_cents = @CommissionCents, status = @Status, deadline = @Deadline, notes = @Notes, updated_at = @now, version = version + 1 " +
                    "WHERE id = @id",
                    param, t);
            }
            // The case is reloaded inside the same transaction so that the returned DTO carries
            // the joined names and attachments. First is used because the row has just been
            // written.
            var saved = LoadMany(c, t, [caseId]).First();
            StoreHelpers.Audit(c, t, actor with { OperatorId = principal.OperatorId }, now, id is null ? "create" : "update",
                "energy_case", caseId, null, new { saved.Status, saved.Kind, saved.OfferProvider });
            // The change record is built inside the transaction but returned alongside the case,
            // so Publish runs only after the transaction succeeds.
            return (saved, Change: StoreHelpers.Change(c, t, now, "energy_case", caseId, id is null ? "create" : "update", r.SiteCode));
        });
        _notifier.Publish(result.Change);
        return result.saved;
    }

    /// <summary>
    /// Ids with no matching row are dropped, and the output follows the input order. For ids [7, 3,
    /// 9] where 3 does not exist, the result is [7, 9]. A repeated input id yields a repeated DTO.
    /// </summary>
    internal static IReadOnlyList<EnergyCaseDto> LoadMany(IDbConnection c, IDbTransaction? t, IReadOnlyList<long> ids)
    {
        // Returning early on an empty list skips both queries, which would otherwise expand an
        // empty IN list.
        if (ids.Count == 0)
        {
            return [];
        }
        var rows = c.Query<EnergyRow>(
            "SELECT ec.*, cu.name AS customer_name, o.display_name AS operator_name FROM energy_cases ec LEFT JOIN customers cu ON cu.id = ec.customer_id LEFT JOIN operators o ON o.id = ec.operator_id WHERE ec.id IN @ids",
            new { ids }, t)
            .ToDictionary(x => x.Id);
        // Attachments are grouped by case id. A case with none gets an empty list from the lookup.
        var attachments = c.Query<Attachment>("SELECT * FROM attachments WHERE ref_type = 'energy_case' AND ref_id IN @ids", new { ids }, t)
            .ToLookup(a => a.RefId);
        return ids.Where(rows.ContainsKey).Select(id => rows[id]).Select(x => new EnergyCaseDto(
            x.Id, x.SiteCode, x.CustomerId, x.CustomerName, x.Kind, x.Pod, x.Pdr, x.CurrentProvider,
            x.AnnualKwh, x.AnnualSmc, x.BillAmountCents, x.OfferProvider, x.OfferName, x.OfferTermsJson,
            x.ComparisonJson, x.EstimatedSavingCents, x.CommissionCents, x.Status, x.Deadline,
            x.OperatorId, x.OperatorName, x.Notes,
            attachments[x.Id].Select(a => new AttachmentDto(a.Id, a.RefType, a.RefId, a.FileName, a.ContentType, a.SizeBytes, a.Sha256, a.CreatedAt)).ToList(),
            x.CreatedAt, x.UpdatedAt, x.Version)).ToList();
    }

    /// <summary>
    /// Adds the two aliased join columns to the case type so that one query fills the whole row.
    /// </summary>
    private sealed class EnergyRow : BelviNex.Core.Domain.EnergyCase
    {
        public string? CustomerName { get; set; }
        public string? OperatorName { get; set; }
    }
}
