/*
 * Stores and reads repair jobs in SQLite through Dapper. It covers intake with numbering, deposit
 * cash entries and optional encrypted device secrets, edits that drive the status workflow, and
 * spare parts that reserve or consume stock. It also handles legacy barcode aliases, paged search,
 * dashboard counters and autocomplete lists. Writes run inside db.InTransaction, check the
 * principal's permission and site, and write repair_events or audit rows. A ChangeEvent from
 * StoreHelpers.Change is returned out of the transaction lambda and published through the notifier
 * afterwards. Reads and writes alike return repairs built by LoadMany, which batches related rows
 * for a list of ids into RepairDto objects.
 */
using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using BelviNex.Data.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Data.Stores;

/// <summary>
/// Its only state is the injected collaborators. Each public method goes through db.Read or
/// db.InTransaction on its own, and no connection or transaction is kept in fields between calls.
/// </summary>
public sealed class RepairStore
{
    /// <summary>
    /// Gives Read for queries and InTransaction for writes. The lambdas receive the connection,
    /// plus the transaction for writes.
    /// </summary>
    private readonly SqliteDatabase db;
    /// <summary>
    /// Source of every timestamp: Iso.Now for stamps, Iso.Today for the numbering year, and UtcNow
    /// for the purge cutoff.
    /// </summary>
    private readonly IClock clock;
    /// <summary>
    /// Receives ChangeEvent values after transactions finish. AddPart and SetPartStatus also
    /// publish a second event derived with For("stock", "repair").
    /// </summary>
    private readonly IChangeNotifier notifier;
    /// <summary>
    /// Encrypts and decrypts the repair_secrets payload. Its KeyId is stored with each row and must
    /// match when the row is read back.
    /// </summary>
    private readonly SecretBox secrets;
    /// <summary>
    /// Used only by Create, to insert a new customer before the repair transaction starts.
    /// </summary>
    private readonly CustomerStore customers;

    public RepairStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier, SecretBox secrets, CustomerStore customers)
    {
        this.db = db;
        this.clock = clock;
        this.notifier = notifier;
        this.secrets = secrets;
        this.customers = customers;
    }

    /// <summary>
    /// Returns null when no repair has that id, because Load takes the first item of an empty
    /// LoadMany result.
    /// </summary>
    public RepairDto? Get(long id) => db.Read(c => Load(c, null, id));

    /// <summary>
    /// Builds a WHERE clause from optional filters joined by AND. It counts all matches for the
    /// total, fetches one page of ids in the sorted order, and expands those ids with LoadMany.
    /// </summary>
    public Page<RepairDto> Search(RepairsQuery query)
    {
        // Page size is clamped to 1..500 and the page number is floored at 1. For example, page 0
        // with size 1000 reads page 1 with 500 rows.
        var pageSize = Math.Clamp(query.PageSize, 1, 500);
        var pageNumber = Math.Max(1, query.PageNumber);
        var filters = new List<string>();
        var p = new DynamicParameters();
        // A site matches either as the site that opened the repair or as current_site_code. When
        // current_site_code is NULL, it falls back to site_code.
        if (!string.IsNullOrWhiteSpace(query.SiteCode)) { filters.Add("(r.site_code = @site OR COALESCE(r.current_site_code,r.site_code)=@site)"); p.Add("site", query.SiteCode); }
        // An explicit status wins over ActiveOnly. ActiveOnly alone keeps the six statuses in the
        // IN list, the same set Counters counts as active.
        if (!string.IsNullOrWhiteSpace(query.Status)) { filters.Add("r.status = @status"); p.Add("status", query.Status); }
        else if (query.ActiveOnly) filters.Add("r.status IN ('accettato','in_diagnosi','attesa_conferma','attesa_ricambi','in_lavorazione','pronto')");
        if (query.CustomerId.HasValue) { filters.Add("r.customer_id = @customerId"); p.Add("customerId", query.CustomerId); }
        if (!string.IsNullOrWhiteSpace(query.Query))
        {
            var q = query.Query.Trim();
            // Free text matches the repair number exactly, or any listed device field by
            // substring. It also matches any customer whose name matches, or whose phone or
            // phone2, with spaces and dashes removed, contains the query's digits.
            filters.Add("(CAST(r.number AS TEXT) = @exact OR r.imei LIKE @like OR r.serial LIKE @like COLLATE NOCASE OR r.brand LIKE @like COLLATE NOCASE OR r.model LIKE @like COLLATE NOCASE OR r.issue LIKE @like COLLATE NOCASE\r\n                OR r.customer_id IN (SELECT id FROM customers WHERE name LIKE @like COLLATE NOCASE OR replace(replace(COALESCE(phone,''),' ',''),'-','') LIKE @digits OR replace(replace(COALESCE(phone2,''),' ',''),'-','') LIKE @digits))");
            // The same StoreHelpers.Like pattern is bound once and feeds every LIKE in the text
            // filter.
            p.Add("like", StoreHelpers.Like(q));
            p.Add("exact", q);
            // Digits are pulled out so "333 12-34" searches phones with %3331234%. A query with no
            // digits binds NULL, and LIKE NULL never yields true, so the phone terms match
            // nothing.
            var digits = new string(q.Where(char.IsDigit).ToArray());
            p.Add("digits", digits.Length == 0 ? null : "%" + digits + "%");
            // A query that parses as an internal "280" barcode replaces the whole text filter with
            // an alias lookup. Only repairs that registered exactly that barcode then match.
            if (Ean13.TryParseInternal(q, "280", out _)) filters[^1] = "EXISTS(SELECT 1 FROM repair_barcode_aliases ba WHERE ba.repair_id=r.id AND ba.barcode=@exact)";
            else if (Ean13.TryParseInternal(q, Ean13.RepairPrefix, out var linkedId))
            {
                // Otherwise a barcode with RepairPrefix decodes to a repair id, and the filter
                // becomes a direct id match. This is the same barcode LoadMany builds when a
                // repair has no preferred alias.
                filters[^1] = "r.id = @barcodeId";
                p.Add("barcodeId", linkedId);
            }
        }
        // With no filters the clause is 1=1. The same clause and parameter set feed both the count
        // and the page query, so the total matches the rows paged through.
        var clause = filters.Count == 0 ? "1=1" : string.Join(" AND ", filters);
        p.Add("limit", pageSize);
        // Offset example: page 3 with size 50 skips (3 - 1) × 50 = 100 rows.
        p.Add("offset", (pageNumber - 1) * pageSize);
        return db.Read(c =>
        {
            // The count ignores LIMIT and OFFSET. The 64-bit SQLite result is narrowed to int for
            // Page.
            var total = (int)c.ExecuteScalar<long>("SELECT COUNT(*) FROM repairs r WHERE " + clause, p);
            // Repairs in 'pronto' sort first, then 'attesa_conferma', then all others. Within each
            // group the newest id comes first, and the id tiebreak keeps page boundaries stable.
            var ids = c.Query<long>(
                "SELECT r.id FROM repairs r WHERE " + clause + " ORDER BY CASE r.status WHEN 'pronto' THEN 0 WHEN 'attesa_conferma' THEN 1 ELSE 2 END, r.id DESC LIMIT @limit OFFSET @offset",
                p).ToList();
            // LoadMany keeps the order of the ids it is given, so the page follows the SQL
            // ordering.
            return new Page<RepairDto>(LoadMany(c, null, ids), total, pageNumber, pageSize);
        });
    }


    /// <summary>
    /// Attaches an imported "280" barcode to an existing repair as an alias. Repeating the call
    /// with the same barcode for the same repair returns the repair unchanged. A barcode already
    /// bound to a different repair is rejected and nothing is written.
    /// </summary>
    public RepairDto RegisterLegacyBarcode(long id, RepairLegacyBarcodeRequest request,
                                           Principal principal, Actor actor)
    {
        // Needs the import permission rather than a repair edit permission. The site check waits
        // until the repair is read inside the transaction.
        principal.Require(Permission.ImportRun);
        // The barcode must parse as an internal "280" EAN-13. The source reference must be
        // non-blank and at most 500 characters. The hash must be exactly 64 hex digits in either
        // case, and a null hash is tested as an empty string, so it fails.
        if (!Ean13.TryParseInternal(request.Barcode, "280", out _) ||
            string.IsNullOrWhiteSpace(request.SourceReference) || request.SourceReference.Length > 500 ||
            !Regex.IsMatch(request.SourceSha256 ?? "", "^[a-fA-F0-9]{64}$"))
            throw new ValidationException("Indica barcode legacy 280 valido, riferimento del dato sorgente e impronta SHA-256 del file verificato.");
        // Taken once, so every row written in this transaction carries the same timestamp.
        var now = Iso.Now(clock);
        var result = db.InTransaction((c, t) =>
        {
            var repair = c.QuerySingleOrDefault<Repair>("SELECT * FROM repairs WHERE id=@id", new { id }, t) ??
                         throw new NotFoundException("Riparazione non trovata.");
            // Authorization here uses SiteCode, the opening site. Update and the part methods
            // check CustodySite instead.
            principal.RequireSite(repair.SiteCode);
            ChangeEvent? change = null;
            // The barcode is looked up before the version check. A replay for the same repair
            // therefore succeeds even when the caller's ExpectedVersion is already stale.
            var existing = c.ExecuteScalar<long?>("SELECT repair_id FROM repair_barcode_aliases WHERE barcode=@Barcode", request, t);
            if (existing is not null)
            {
                if (existing != id) throw new ValidationException("Barcode già associato a un'altra riparazione. Nessuna associazione modificata.");
                // A replay writes nothing, so change stays null and nothing is published below.
                return (Load(c, t, id), change);
            }
            StoreHelpers.EnsureVersion(request.ExpectedVersion, repair.Version, "La riparazione");
            // The first alias stored for a repair gets preferred 1 and later ones get 0, so
            // LoadMany keeps showing the first registered barcode. The reference is trimmed and
            // the hash lowercased before storing.
            c.Execute(
                "INSERT INTO repair_barcode_aliases(barcode,repair_id,source_ref,source_sha256,preferred,created_at,created_by)\r\n                VALUES(@Barcode,@id,@source,@sha,CASE WHEN EXISTS(SELECT 1 FROM repair_barcode_aliases WHERE repair_id=@id AND preferred=1) THEN 0 ELSE 1 END,@now,@op)",
                new { request.Barcode, id, source = request.SourceReference.Trim(), sha = request.SourceSha256.ToLowerInvariant(), now, op = principal.OperatorId }, t);
            // Bumping version makes any client still holding the old version fail its next
            // EnsureVersion.
            c.Execute("UPDATE repairs SET version=version+1,updated_at=@now WHERE id=@id", new { id, now }, t);
            StoreHelpers.Audit(c, t, actor with { OperatorId = principal.OperatorId }, now,
                "legacy_barcode", "repair", id, null, new { barcode = request.Barcode, request.SourceReference, request.SourceSha256 });
            change = StoreHelpers.Change(c, t, now, "repair", id, "update", repair.SiteCode);
            return (Load(c, t, id), change);
        });
        if (result.change is not null) notifier.Publish(result.change);
        return result.Item1;
    }

    /// <summary>
    /// Opens a repair in status 'accettato' with a number drawn per site and year. IdempotencyKey
    /// makes a retried request return the first repair instead of inserting another.
    /// </summary>
    public RepairDto Create(RepairCreateRequest request, Principal principal, Actor actor)
    {
        principal.Require(Permission.RepairsCreate);
        principal.RequireSite(request.SiteCode);
        // Rejects an unknown site, a blank issue or one over 4000 characters, a missing key or one
        // over 80 characters, and a request with no customer at all. It also rejects a negative
        // deposit or estimate, and a PromisedAt that is neither a timestamp nor a business date.
        new Validator()
            .OneOf(request.SiteCode, SiteCodes.All, "Sede")
            .Require(request.Issue, "Problema segnalato", 4000)
            .Require(request.IdempotencyKey, "Chiave di idempotenza", 80)
            .Must(request.CustomerId.HasValue || request.NewCustomer is not null, "Indicare il cliente.")
            .NonNegative(request.DepositCents, "Acconto")
            .Must(request.EstimateCents is null or >= 0, "Preventivo non valido.")
            .Must(request.PromisedAt is null || Iso.TryParse(request.PromisedAt, out _) || Iso.IsBusinessDate(request.PromisedAt), "Data prevista non valida.")
            .ThrowIfInvalid();
        var now = Iso.Now(clock);
        long? customerId = request.CustomerId;
        if (customerId is null && request.NewCustomer is not null)
        {
            // Se la chiave di idempotenza ha già una riparazione, nessun altro
            // cliente viene creato.
            var existingRepairId = db.Read(c => c.ExecuteScalar<long?>("SELECT id FROM repairs WHERE idempotency_key = @key", new { key = request.IdempotencyKey }));
            // The customer is written through CustomerStore before db.InTransaction below begins,
            // so that write is not part of the repair transaction. When a repair with this key
            // already exists, customerId stays null; the transaction then returns that repair
            // before any customer check.
            if (existingRepairId is null)
                customerId = customers.Create(request.NewCustomer, actor).Id;
        }

        var result = db.InTransaction((c, t) =>
        {
            ChangeEvent? change = null;
            // The key is checked again inside the transaction, because another request with the
            // same key may have inserted a repair since the read above.
            var existingRepairId = c.ExecuteScalar<long?>("SELECT id FROM repairs WHERE idempotency_key = @key", new { key = request.IdempotencyKey }, t);
            if (existingRepairId is not null)
                // Replay sicuro della stessa richiesta: restituisce la stessa
                // riparazione, senza duplicarla.
                return (Load(c, t, existingRepairId.Value), change);
            // The customer must exist, and this is checked before a number is drawn.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM customers WHERE id = @customerId", new { customerId }, t) == 0)
                throw new NotFoundException("Cliente non trovato.");

            // The year comes from Iso.Today(clock), and the scope combines site and year, so each
            // site and year has its own numbering scope.
            var year = Iso.YearOf(Iso.Today(clock));
            var scope = Numbering.RepairScope(request.SiteCode, year);
            var number = StoreHelpers.NextNumber(c, t, scope, year);
            // Optional text goes through StoreHelpers.Clean. Issue is only trimmed, since
            // validation already requires it. Source is fixed to 'belvinex-desktop', and
            // last_insert_rowid() returns the new id from the same command.
            var id = c.ExecuteScalar<long>(
                "INSERT INTO repairs(number, numbering, site_code, customer_id, status, device_type, brand, model, imei, serial, color, issue, cosmetic_state, accessories, notes, internal_notes, estimate_cents, deposit_cents, technician_id, operator_id, terminal_id, promised_at, idempotency_key, source, created_at, updated_at)\r\n                VALUES (@number, @numbering, @SiteCode, @customerId, 'accettato', @DeviceType, @Brand, @Model, @Imei, @Serial, @Color, @Issue, @CosmeticState, @Accessories, @Notes, @InternalNotes, @EstimateCents, @DepositCents, @TechnicianId, @op, @term, @PromisedAt, @key, 'belvinex-desktop', @now, @now); SELECT last_insert_rowid();",
                new
                {
                    number, numbering = scope, request.SiteCode, customerId,
                    DeviceType = StoreHelpers.Clean(request.DeviceType),
                    Brand = StoreHelpers.Clean(request.Brand),
                    Model = StoreHelpers.Clean(request.Model),
                    Imei = StoreHelpers.Clean(request.Imei),
                    Serial = StoreHelpers.Clean(request.Serial),
                    Color = StoreHelpers.Clean(request.Color),
                    Issue = request.Issue.Trim(),
                    CosmeticState = StoreHelpers.Clean(request.CosmeticState),
                    Accessories = StoreHelpers.Clean(request.Accessories),
                    Notes = StoreHelpers.Clean(request.Notes),
                    InternalNotes = StoreHelpers.Clean(request.InternalNotes),
                    request.EstimateCents, request.DepositCents, request.TechnicianId,
                    op = principal.OperatorId, term = actor.TerminalId,
                    PromisedAt = StoreHelpers.Clean(request.PromisedAt),
                    key = request.IdempotencyKey, now
                }, t);
            // The 'creazione' event names the deposit amount when one was taken, formatted by
            // Money.Format.
            c.Execute(
                "INSERT INTO repair_events(repair_id, at, operator_id, terminal_id, kind, from_status, to_status, note) VALUES (@id, @now, @op, @term, 'creazione', NULL, 'accettato', @note)",
                new { id, now, op = principal.OperatorId, term = actor.TerminalId,
                    note = request.DepositCents > 0 ? "Accettazione con acconto " + Money.Format(request.DepositCents) : "Accettazione" }, t);
            // A zero deposit records nothing, so DepositMethod only matters when the deposit is
            // non-zero. The request_id is derived from the idempotency key.
            RecordDeposit(c, t, request.SiteCode, id, request.DepositCents, request.DepositMethod,
                principal.OperatorId, $"repair-create:{request.IdempotencyKey}", now);
            // Secrets are stored only when at least one of the four user fields has text.
            if (request.Secrets is not null && HasContent(request.Secrets))
                SaveSecrets(c, t, id, request.Secrets, now);
            // Loaded before auditing, so the audit row can record DisplayNumber as computed by
            // LoadMany.
            var dto = Load(c, t, id);
            StoreHelpers.Audit(c, t, actor with { OperatorId = principal.OperatorId }, now,
                "create", "repair", id, null, new { dto.DisplayNumber, dto.CustomerId, dto.DeviceType, dto.Brand, dto.Model });
            change = StoreHelpers.Change(c, t, now, "repair", id, "create", request.SiteCode);
            return (dto, change);
        });
        // change is null on a replay, so only a real insert notifies listeners.
        if (result.change is not null) notifier.Publish(result.change);
        return result.Item1;
    }

    /// <summary>
    /// Writes one cash_entries row for a deposit change. Positive amounts become 'acconto',
    /// negative ones 'rimborso_acconto', and zero writes nothing, so no payment method is needed
    /// then. The business date is derived from the same now string the caller uses for its other
    /// rows.
    /// </summary>
    private static void RecordDeposit(IDbConnection c, System.Data.IDbTransaction t, string site, long repairId, long amount, string method, long op, string key, string now)
    {
        if (amount == 0) return;
        // The method is validated only on this non-zero path, against PaymentMethods.All.
        if (!PaymentMethods.All.Contains(method)) throw new ValidationException("Metodo dell'acconto non valido.");
        // The amount keeps its sign. Lowering a deposit from 5000 to 3000 cents is recorded as
        // -2000 with kind 'rimborso_acconto'.
        c.Execute("INSERT INTO cash_entries(site_code,operator_id,repair_id,kind,method,amount_cents,business_date,reason,request_id,created_at) VALUES(@site,@op,@repairId,@kind,@method,@amount,@date,'Acconto riparazione',@key,@now)",
            new { site, op, repairId, kind = amount > 0 ? "acconto" : "rimborso_acconto", method, amount, date = Iso.BusinessDate(Iso.Parse(now)), key, now }, t);
    }

    /// <summary>
    /// Applies a partial edit: null request fields keep the stored values. A status change goes
    /// through RepairWorkflow and extra permissions, a deposit change posts a cash entry, and
    /// exactly one repair_events row describes what happened.
    /// </summary>
    public RepairDto Update(long id, RepairUpdateRequest request, Principal principal, Actor actor)
    {
        principal.Require(Permission.RepairsEdit);
        var now = Iso.Now(clock);
        var result = db.InTransaction((c, t) =>
        {
            var r = c.QuerySingleOrDefault<Repair>("SELECT * FROM repairs WHERE id = @id", new { id }, t) ??
                    throw new NotFoundException("Riparazione non trovata.");
            // The site check uses CustodySite, not SiteCode.
            principal.RequireSite(r.CustodySite);
            StoreHelpers.EnsureVersion(request.ExpectedVersion, r.Version, "La riparazione");
            // Edits are refused while any 'riparazione' transport that references this repair is
            // 'in_transito'.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM transports WHERE kind='riparazione' AND ref_id=@id AND status='in_transito'", new { id }, t) > 0)
                throw new ValidationException("Dispositivo in transito: registrare prima la ricezione nella sede di destinazione.");

            // ----- Flusso ---------------------------------------------------
            var status = request.Status ?? r.Status;
            // Status rules apply only when the status really changes. Re-sending the current
            // status skips them.
            if (status != r.Status)
            {
                // Passes IsAdmin together with both statuses, so which moves are allowed is
                // decided inside RepairWorkflow.
                RepairWorkflow.EnsureTransition(r.Status, status, principal.IsAdmin);
                // Cancelling needs its own permission and a non-blank reason.
                if (status == "annullato")
                {
                    principal.Require(Permission.RepairsCancel);
                    if (string.IsNullOrWhiteSpace(request.CancelReason))
                        throw new ValidationException("Indicare il motivo dell'annullamento.");
                }
                // Leaving a status that RepairStatus.IsClosed reports as closed also needs the
                // reopen permission.
                if (RepairStatus.IsClosed(r.Status)) principal.Require(Permission.RepairsReopen);
                // The check uses the incoming TotalCents when present, else the stored one, so a
                // single request can both set the total and deliver.
                if (status == "consegnato" && RepairWorkflow.RequiresTotalBeforeDelivery(status, request.TotalCents ?? r.TotalCents))
                    throw new ValidationException("Indicare il totale finale prima di consegnare (anche 0 se in garanzia).");
            }

            if (request.DepositCents is < 0) throw new ValidationException("Acconto non valido.");
            // An empty PromisedAt skips this check. Only a non-empty value must be a business date
            // or a parsable timestamp.
            if (request.PromisedAt is { Length: > 0 } p && !Iso.IsBusinessDate(p) && !Iso.TryParse(p, out _)) throw new ValidationException("Data prevista non valida.");
            // A technician id must belong to an operator with active = 1.
            if (request.TechnicianId is long tec && c.ExecuteScalar<long>("SELECT COUNT(*) FROM operators WHERE id=@technician AND active=1", new { technician = tec }, t) == 0)
                throw new ValidationException("Tecnico non attivo o non trovato.");

            // ----- Acconto --------------------------------------------------
            if (request.DepositCents is long depTarget && depTarget != r.DepositCents)
            {
                // Once a sale is linked to the repair, deposit changes are refused here.
                if (r.SaleId is not null) throw new ValidationException("Riparazione già collegata alla vendita: gestire il rimborso dal documento di vendita.");
                // Lowering the deposit is a refund: it needs the sales-return permission and an
                // EventNote of at least 5 characters after trimming.
                if (depTarget < r.DepositCents)
                {
                    principal.Require(Permission.SalesReturn);
                    if (string.IsNullOrWhiteSpace(request.EventNote) || request.EventNote.Trim().Length < 5)
                        throw new ValidationException("Indicare il motivo del rimborso acconto.");
                }
            }
            // The delta is posted, not the new target. The request_id combines the id with
            // ExpectedVersion, so a retry of the same versioned edit carries the same key.
            if (request.DepositCents is long d && d != r.DepositCents)
                RecordDeposit(c, t, r.SiteCode, id, d - r.DepositCents, request.DepositMethod,
                    principal.OperatorId, $"repair-deposit:{id}:{request.ExpectedVersion}", now);

            // Every column is rewritten, with a null request field falling back to the row read
            // above. Issue alone keeps the stored value whenever Clean returns null. completed_at
            // is set only on entering 'pronto' from another status, and delivered_at keeps the
            // first delivery time. cancelled_at and cancel_reason are cleared whenever the new
            // status is not 'annullato', so a reopened cancellation loses both.
            c.Execute(
                "UPDATE repairs SET status = @status, device_type = @DeviceType, brand = @Brand, model = @Model, imei = @Imei, serial = @Serial, color = @Color, issue = @Issue, cosmetic_state = @CosmeticState, accessories = @Accessories, diagnosis = @Diagnosis, work_performed = @WorkPerformed,\r\n                notes = @Notes, internal_notes = @InternalNotes, estimate_cents = @EstimateCents, deposit_cents = @DepositCents, total_cents = @TotalCents, technician_id = @TechnicianId, promised_at = @PromisedAt, completed_at = @completed, delivered_at = @delivered, cancelled_at = @cancelled, cancel_reason = @cancelReason,\r\n                updated_at = @now, version = version + 1 WHERE id = @id",
                new
                {
                    id, status,
                    DeviceType = request.DeviceType is null ? r.DeviceType : StoreHelpers.Clean(request.DeviceType),
                    Brand = request.Brand is null ? r.Brand : StoreHelpers.Clean(request.Brand),
                    Model = request.Model is null ? r.Model : StoreHelpers.Clean(request.Model),
                    Imei = request.Imei is null ? r.Imei : StoreHelpers.Clean(request.Imei),
                    Serial = request.Serial is null ? r.Serial : StoreHelpers.Clean(request.Serial),
                    Color = request.Color is null ? r.Color : StoreHelpers.Clean(request.Color),
                    Issue = StoreHelpers.Clean(request.Issue) ?? r.Issue,
                    CosmeticState = request.CosmeticState is null ? r.CosmeticState : StoreHelpers.Clean(request.CosmeticState),
                    Accessories = request.Accessories is null ? r.Accessories : StoreHelpers.Clean(request.Accessories),
                    Diagnosis = request.Diagnosis is null ? r.Diagnosis : StoreHelpers.Clean(request.Diagnosis),
                    WorkPerformed = request.WorkPerformed is null ? r.WorkPerformed : StoreHelpers.Clean(request.WorkPerformed),
                    Notes = request.Notes is null ? r.Notes : StoreHelpers.Clean(request.Notes),
                    InternalNotes = request.InternalNotes is null ? r.InternalNotes : StoreHelpers.Clean(request.InternalNotes),
                    EstimateCents = request.EstimateCents ?? r.EstimateCents,
                    DepositCents = request.DepositCents ?? r.DepositCents,
                    TotalCents = request.TotalCents ?? r.TotalCents,
                    TechnicianId = request.TechnicianId ?? r.TechnicianId,
                    PromisedAt = request.PromisedAt is null ? r.PromisedAt : StoreHelpers.Clean(request.PromisedAt),
                    completed = status == "pronto" && r.Status != "pronto" ? now : r.CompletedAt,
                    delivered = status == "consegnato" ? r.DeliveredAt ?? now : r.DeliveredAt,
                    cancelled = status == "annullato" ? r.CancelledAt ?? now : null,
                    cancelReason = status == "annullato" ? StoreHelpers.Clean(request.CancelReason) ?? r.CancelReason : null,
                    now
                }, t);

            // A status change logs a 'stato' event whose note prefers EventNote over CancelReason.
            // Without a status change, a note gives a 'nota' event and a plain edit gives a
            // generic 'modifica' event.
            if (status != r.Status)
            {
                c.Execute("INSERT INTO repair_events(repair_id, at, operator_id, terminal_id, kind, from_status, to_status, note) VALUES (@id, @now, @op, @term, 'stato', @from, @to, @note)",
                    new { id, now, op = principal.OperatorId, term = actor.TerminalId, from = r.Status, to = status, note = StoreHelpers.Clean(request.EventNote) ?? StoreHelpers.Clean(request.CancelReason) }, t);
                // Cancelling frees every still-reserved part at the custody site.
                if (status == "annullato")
                    ReleaseReservedParts(c, t, now, actor with { OperatorId = principal.OperatorId }, id, r.CustodySite);
            }
            else if (!string.IsNullOrWhiteSpace(request.EventNote))
                c.Execute("INSERT INTO repair_events(repair_id, at, operator_id, terminal_id, kind, note) VALUES (@id, @now, @op, @term, 'nota', @note)",
                    new { id, now, op = principal.OperatorId, term = actor.TerminalId, note = request.EventNote.Trim() }, t);
            else
                c.Execute("INSERT INTO repair_events(repair_id, at, operator_id, terminal_id, kind, note) VALUES (@id, @now, @op, @term, 'modifica', 'Scheda aggiornata')",
                    new { id, now, op = principal.OperatorId, term = actor.TerminalId }, t);

            // Secrets are touched only when the request carries a Secrets object, and both
            // branches need the view permission. An object with no content deletes the stored
            // secrets.
            if (request.Secrets is not null)
            {
                principal.Require(Permission.RepairsSecretsView);
                if (HasContent(request.Secrets)) SaveSecrets(c, t, id, request.Secrets, now);
                else c.Execute("DELETE FROM repair_secrets WHERE repair_id = @id", new { id }, t);
            }

            var dto = Load(c, t, id);
            // The audit keeps the before and after values of status, total and estimate only.
            StoreHelpers.Audit(c, t, actor with { OperatorId = principal.OperatorId }, now, "update", "repair", id,
                new { r.Status, r.TotalCents, r.EstimateCents }, new { dto.Status, dto.TotalCents, dto.EstimateCents });
            // The event is scoped to SiteCode, the opening site.
            var change = StoreHelpers.Change(c, t, now, "repair", id, "update", r.SiteCode);
            return (dto, change);
        });
        // change is always assigned on this path, so it is published without a null check.
        notifier.Publish(result.change);
        return result.Item1;
    }

    // ----- Ricambi ---------------------------------------------------------

    public RepairDto AddPart(long repairId, RepairPartRequest request, Principal principal, Actor actor)
    {
        // Adding parts needs the edit permission and then, inside the transaction, access to the
        // custody site.
        principal.Require(Permission.RepairsEdit);
        // Quantity must be positive, and either a product or a description must be given.
        new Validator().Positive(request.Quantity, "Quantità")
            .Must(request.ProductId.HasValue || !string.IsNullOrWhiteSpace(request.Description), "Indicare l'articolo o una descrizione.")
            .ThrowIfInvalid();
        var now = Iso.Now(clock);
        var result = db.InTransaction((c, t) =>
        {
            var repair = c.QuerySingleOrDefault<Repair>("SELECT * FROM repairs WHERE id = @repairId", new { repairId }, t) ??
                         throw new NotFoundException("Riparazione non trovata.");
            principal.RequireSite(repair.CustodySite);
            // No parts can be added once RepairStatus.IsClosed holds.
            if (RepairStatus.IsClosed(repair.Status))
                throw new ValidationException("La riparazione è chiusa: non si possono aggiungere ricambi.");
            // Without a ProductId the part is free text. A given id with no product row fails as
            // not found.
            var product = request.ProductId is null ? null :
                c.QuerySingleOrDefault<Product>("SELECT * FROM products WHERE id = @id", new { id = request.ProductId }, t) ??
                throw new NotFoundException("Articolo non trovato.");
            // Falls back to the product's description when the cleaned request description is
            // null.
            var description = StoreHelpers.Clean(request.Description) ?? product!.Description;
            // The part is stored at the custody site, as 'consumato' when ConsumeNow is set and
            // 'prenotato' otherwise. Cost comes only from the product; price comes from the
            // request, or else from the product.
            var partId = c.ExecuteScalar<long>(
                "INSERT INTO repair_parts(repair_id, product_id, description, quantity, status, unit_cost_cents, unit_price_cents, stock_site_code, created_at, updated_at)\r\n                VALUES (@repairId, @productId, @description, @quantity, @status, @cost, @price, @stockSite, @now, @now); SELECT last_insert_rowid();",
                new
                {
                    repairId, productId = product?.Id, description, quantity = request.Quantity,
                    status = request.ConsumeNow ? "consumato" : "prenotato",
                    cost = product?.CostCents, price = request.UnitPriceCents ?? product?.PriceCents,
                    stockSite = repair.CustodySite, now
                }, t);

            // Stock changes only for products with ManageStock. Free-text parts and unmanaged
            // products leave stock alone.
            if (product is { ManageStock: true })
            {
                if (request.ConsumeNow)
                {
                    // Consuming at once posts a negative movement at the custody site and links
                    // the part to that movement's id.
                    var movement = StockStore.ApplyMovement(c, t, now, actor with { OperatorId = principal.OperatorId }, product.Id,
                        repair.CustodySite, "consumo_riparazione", -request.Quantity,
                        "Ricambio per riparazione " + Numbering.Display(repair.Numbering, repair.Number),
                        "repair", repairId, product.CostCents);
                    c.Execute("UPDATE repair_parts SET movement_id = @m WHERE id = @partId", new { m = movement.Id, partId }, t);
                }
                else
                {
                    // Reserving only raises stock_levels.reserved for the product and site. If no
                    // such row exists, the UPDATE matches nothing.
                    c.Execute("UPDATE stock_levels SET reserved = reserved + @q, updated_at = @now WHERE product_id = @p AND site_code = @s",
                        new { q = request.Quantity, now, p = product.Id, s = repair.CustodySite }, t);
                }
            }
            // Quantity prints with up to two decimals and no trailing zeros, so 1.5 shows as "1.5"
            // and 2 as "2".
            c.Execute("INSERT INTO repair_events(repair_id, at, operator_id, terminal_id, kind, note) VALUES (@repairId, @now, @op, @term, 'ricambio', @note)",
                new { repairId, now, op = principal.OperatorId, term = actor.TerminalId,
                    note = $"{(request.ConsumeNow ? "Consumato" : "Prenotato")} {request.Quantity:0.##} × {description}" }, t);
            // Part changes also bump the repair version, so concurrent edits of the card detect
            // them.
            c.Execute("UPDATE repairs SET updated_at = @now, version = version + 1 WHERE id = @repairId", new { now, repairId }, t);
            var change = StoreHelpers.Change(c, t, now, "repair", repairId, "update", repair.SiteCode);
            return (Load(c, t, repairId), change);
        });
        notifier.Publish(result.change);
        // Both events are published for every added part, including parts that changed no stock.
        notifier.Publish(result.change.For("stock", "repair"));
        return result.Item1;
    }

    /// <summary>
    /// Resolves a reserved part by consuming or releasing it. Only parts still in 'prenotato' can
    /// move, so each part is resolved once.
    /// </summary>
    public RepairDto SetPartStatus(long repairId, long partId, string status, Principal principal, Actor actor)
    {
        principal.Require(Permission.RepairsEdit);
        // Only the two final states are accepted as a target.
        if (status is not ("consumato" or "rilasciato")) throw new ValidationException("Stato ricambio non valido.");
        var now = Iso.Now(clock);
        var result = db.InTransaction((c, t) =>
        {
            var repair = c.QuerySingleOrDefault<Repair>("SELECT * FROM repairs WHERE id = @repairId", new { repairId }, t) ??
                         throw new NotFoundException("Riparazione non trovata.");
            principal.RequireSite(repair.CustodySite);
            // The part must belong to the given repair, so a part id from another repair reads as
            // not found.
            var part = c.QuerySingleOrDefault<RepairPart>("SELECT * FROM repair_parts WHERE id = @partId AND repair_id = @repairId", new { partId, repairId }, t) ??
                       throw new NotFoundException("Ricambio non trovato.");
            if (part.Status != "prenotato") throw new ValidationException("Il ricambio non è in stato prenotato.");
            // Stock is touched only when manage_stock on the product is 1 now, at resolution time,
            // not when the part was added.
            if (part.ProductId is long pid && c.ExecuteScalar<long>("SELECT manage_stock FROM products WHERE id = @productId", new { productId = pid }, t) == 1)
            {
                // In entrambi i casi il ricambio esce dalla prenotazione.
                c.Execute("UPDATE stock_levels SET reserved = MAX(0, reserved - @q), updated_at = @now WHERE product_id = @p AND site_code = @s",
                    new { q = part.Quantity, now, p = pid, s = repair.CustodySite }, t);
                // Consuming also posts a negative movement, valued at the unit cost stored on the
                // part when it was added.
                if (status == "consumato")
                {
                    var movement = StockStore.ApplyMovement(c, t, now, actor with { OperatorId = principal.OperatorId }, pid,
                        repair.CustodySite, "consumo_riparazione", -part.Quantity,
                        "Ricambio per riparazione " + Numbering.Display(repair.Numbering, repair.Number),
                        "repair", repairId, part.UnitCostCents);
                    c.Execute("UPDATE repair_parts SET movement_id = @m WHERE id = @partId", new { m = movement.Id, partId }, t);
                }
            }
            // The status is updated even for parts without stock handling.
            c.Execute("UPDATE repair_parts SET status = @status, updated_at = @now WHERE id = @partId", new { status, now, partId }, t);
            c.Execute("INSERT INTO repair_events(repair_id, at, operator_id, terminal_id, kind, note) VALUES (@repairId, @now, @op, @term, 'ricambio', @note)",
                new { repairId, now, op = principal.OperatorId, term = actor.TerminalId,
                    note = $"{(status == "consumato" ? "Consumato" : "Rilasciato")} {part.Quantity:0.##} × {part.Description}" }, t);
            c.Execute("UPDATE repairs SET updated_at = @now, version = version + 1 WHERE id = @repairId", new { now, repairId }, t);
            var change = StoreHelpers.Change(c, t, now, "repair", repairId, "update", repair.SiteCode);
            return (Load(c, t, repairId), change);
        });
        notifier.Publish(result.change);
        notifier.Publish(result.change.For("stock", "repair"));
        return result.Item1;
    }

    /// <summary>
    /// Releases every 'prenotato' part of a repair. For each part with a ProductId it lowers
    /// reserved by the part's quantity at the given site, floored at zero. Each part is then marked
    /// 'rilasciato', and no per-part events are written.
    /// </summary>
    private static void ReleaseReservedParts(IDbConnection c, System.Data.IDbTransaction t, string now, Actor actor, long repairId, string siteCode)
    {
        foreach (var part in c.Query<RepairPart>("SELECT * FROM repair_parts WHERE repair_id = @repairId AND status = 'prenotato'", new { repairId }, t))
        {
            if (part.ProductId is long pid)
                c.Execute("UPDATE stock_levels SET reserved = MAX(0, reserved - @q), updated_at = @now WHERE product_id = @p AND site_code = @s",
                    new { q = part.Quantity, now, p = pid, s = siteCode }, t);
            c.Execute("UPDATE repair_parts SET status = 'rilasciato', updated_at = @now WHERE id = @id", new { now, id = part.Id }, t);
        }
    }

    // ----- Segreti ---------------------------------------------------------

    private sealed record SecretPayload(string? UnlockPin, string? UnlockPattern, string? AccountInfo, string? Notes, string? Origin)
    {
        // Retro-compatibilità con segreti già cifrati dalla versione precedente.
        public string? UnlockCode { get; init; }
    }

    /// <summary>
    /// Only the four user fields count. A request with all of them null, empty or whitespace has no
    /// content.
    /// </summary>
    private static bool HasContent(RepairSecretsRequest s) =>
        !string.IsNullOrWhiteSpace(s.UnlockPin) || !string.IsNullOrWhiteSpace(s.UnlockPattern) ||
        !string.IsNullOrWhiteSpace(s.AccountInfo) || !string.IsNullOrWhiteSpace(s.Notes);

    /// <summary>
    /// Serializes the cleaned fields to JSON with Origin fixed to 'belvinex-desktop', encrypts it,
    /// and upserts one row per repair. On conflict the ciphertext, nonce, key id and created_at are
    /// replaced, so created_at reflects the last save. accessed_at and access_count are left as
    /// they were.
    /// </summary>
    private void SaveSecrets(IDbConnection c, System.Data.IDbTransaction t, long repairId, RepairSecretsRequest request, string now)
    {
        var payload = new SecretPayload(
            StoreHelpers.Clean(request.UnlockPin), StoreHelpers.Clean(request.UnlockPattern),
            StoreHelpers.Clean(request.AccountInfo), StoreHelpers.Clean(request.Notes), "belvinex-desktop");
        var (cipher, nonce) = secrets.Encrypt(Json.Serialize(payload));
        c.Execute(
            "INSERT INTO repair_secrets(repair_id, cipher_text, nonce, key_id, created_at, expires_at) VALUES (@repairId, @cipher, @nonce, @keyId, @now, NULL)\r\n            ON CONFLICT(repair_id) DO UPDATE SET cipher_text = excluded.cipher_text, nonce = excluded.nonce, key_id = excluded.key_id, created_at = excluded.created_at",
            new { repairId, cipher, nonce, keyId = secrets.KeyId, now }, t);
    }

    /// <summary>
    /// Runs as a transaction although it reads, because each successful read bumps access_count,
    /// stamps accessed_at and writes a 'read_secrets' audit row.
    /// </summary>
    public RepairSecretsDto? ReadSecrets(long repairId, Principal principal, Actor actor)
    {
        principal.Require(Permission.RepairsSecretsView);
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            var repair = c.QuerySingleOrDefault<Repair>("SELECT * FROM repairs WHERE id = @repairId", new { repairId }, t) ??
                         throw new NotFoundException("Riparazione non trovata.");
            principal.RequireSite(repair.CustodySite);
            var row = c.QuerySingleOrDefault<SecretRow>("SELECT * FROM repair_secrets WHERE repair_id = @repairId", new { repairId }, t);
            // When no row is stored, it returns null without counting or auditing.
            if (row is null) return null;
            // Rows stored under a different key id are refused before decrypting, and the stored
            // key id appears in the message.
            if (row.KeyId != secrets.KeyId)
                throw new ValidationException("Dati cifrati con una chiave diversa (" + row.KeyId + "): configurare la chiave corretta sul server.");
            // A payload that deserializes to null becomes an all-null record.
            var payload = Json.Deserialize<SecretPayload>(secrets.Decrypt(row.CipherText, row.Nonce)) ?? new SecretPayload(null, null, null, null, null);
            c.Execute("UPDATE repair_secrets SET accessed_at = @now, access_count = access_count + 1 WHERE repair_id = @repairId", new { now, repairId }, t);
            StoreHelpers.Audit(c, t, actor with { OperatorId = principal.OperatorId }, now, "read_secrets", "repair", repairId, null, null);
            // UnlockPin falls back to UnlockCode for payloads that carry only that property. The
            // count adds one to the value read before the UPDATE, so 2 stored gives 3, matching
            // the row after this read.
            return new RepairSecretsDto(payload.UnlockPin ?? payload.UnlockCode, payload.UnlockPattern, payload.AccountInfo, payload.Notes,
                payload.Origin, row.CreatedAt, (int)row.AccessCount + 1);
        });
    }

    /// <summary>
    /// Receives one repair_secrets row in ReadSecrets.
    /// </summary>
    private sealed class SecretRow
    {
        public long RepairId { get; set; }
        public byte[] CipherText { get; set; } = Array.Empty<byte>();
        public byte[] Nonce { get; set; } = Array.Empty<byte>();
        public string KeyId { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string? ExpiresAt { get; set; }
        public string? AccessedAt { get; set; }
        public long AccessCount { get; set; }
    }

    /// <summary>
    /// Deletes secrets of repairs in 'consegnato', 'annullato' or 'storico' whose first non-null of
    /// delivered_at, cancelled_at and updated_at is older than the cutoff. With retentionDays 30, a
    /// repair delivered 31 days ago loses its secrets, while one delivered 29 days ago keeps them.
    /// </summary>
    public int PurgeSecrets(int retentionDays, Actor actor)
    {
        var cutoff = Iso.Format(clock.UtcNow.AddDays(-retentionDays));
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            var deleted = c.Execute(
                "DELETE FROM repair_secrets WHERE repair_id IN (SELECT id FROM repairs WHERE status IN ('consegnato','annullato','storico') AND COALESCE(delivered_at, cancelled_at, updated_at) < @cutoff)",
                new { cutoff }, t);
            // An audit row is written only when something was deleted, with no entity id and the
            // removed count.
            if (deleted > 0) StoreHelpers.Audit(c, t, actor, now, "purge_secrets", "repair", null, null, new { Removed = deleted, retentionDays });
            return deleted;
        });
    }

    // ----- Caricamento e viste dettaglio -----------------------------------

    internal static RepairDto? Load(IDbConnection c, System.Data.IDbTransaction? t, long id) =>
        LoadMany(c, t, new[] { id }).FirstOrDefault();

    /// <summary>
    /// Loads the repairs for a list of ids, running one query per related table. It assembles DTOs
    /// in the order of ids and skips any id with no repair row.
    /// </summary>
    internal static IReadOnlyList<RepairDto> LoadMany(IDbConnection c, System.Data.IDbTransaction? t, IReadOnlyList<long> ids)
    {
        // An empty id list returns at once without running any query.
        if (ids.Count == 0) return Array.Empty<RepairDto>();
        var repairs = c.Query<Repair>("SELECT * FROM repairs WHERE id IN @ids", new { ids }, t).ToDictionary(r => r.Id);
        // Only preferred aliases are read. At most one per repair is expected, since ToDictionary
        // throws on a duplicate key.
        var aliases = c.Query<(long RepairId, string Barcode)>(
                "SELECT repair_id,barcode FROM repair_barcode_aliases WHERE repair_id IN @ids AND preferred=1", new { ids }, t)
            .ToDictionary(x => x.RepairId, x => x.Barcode);
        // Events are grouped per repair in id order, giving a chronological history in each DTO.
        var events = c.Query<RepairEvent>("SELECT * FROM repair_events WHERE repair_id IN @ids ORDER BY id", new { ids }, t).ToLookup(e => e.RepairId);
        var parts = c.Query<PartRow>(
                "SELECT p.*, pr.code AS product_code FROM repair_parts p LEFT JOIN products pr ON pr.id = p.product_id WHERE p.repair_id IN @ids ORDER BY p.id",
                new { ids }, t).ToLookup(p => p.RepairId);
        // Customers are fetched only for repairs that have one, each id once.
        var customerIds = repairs.Values.Where(r => r.CustomerId is not null).Select(r => r.CustomerId!.Value).Distinct().ToArray();
        // The phone shown is the first non-null of phone and phone2.
        var customers = customerIds.Length == 0 ? new Dictionary<long, (string, string?)>() :
            c.Query<(long Id, string Name, string? Phone)>("SELECT id, name, COALESCE(phone, phone2) FROM customers WHERE id IN @customerIds", new { customerIds }, t)
             .ToDictionary(x => x.Id, x => (x.Name, x.Phone));
        // All operators are loaded, so technician, intake operator and event authors resolve from
        // one map.
        var operators = c.Query<(long Id, string Name)>("SELECT id, display_name FROM operators", transaction: t).ToDictionary(x => x.Id, x => x.Name);
        // Only the presence of a secrets row is reported here, never its content.
        var withSecrets = c.Query<long>("SELECT repair_id FROM repair_secrets WHERE repair_id IN @ids", new { ids }, t).ToHashSet();
        // A null id, or an id with no operator row, gives a null name.
        string? OperatorName(long? id) => id is null ? null : operators.GetValueOrDefault(id.Value);
        return ids.Where(repairs.ContainsKey).Select(id =>
        {
            var r = repairs[id];
            // A missing customer row yields default, so the name and phone are null.
            var customer = r.CustomerId is null ? default : customers.GetValueOrDefault(r.CustomerId.Value);
            // BalanceDue compares the deposit with the final total when it is set, otherwise with
            // the estimate. The barcode is the preferred alias, or else the EAN-13 built from
            // RepairPrefix and the id.
            return new RepairDto(
                r.Id, r.Number, r.Numbering, Numbering.Display(r.Numbering, r.Number),
                r.SiteCode, r.CustomerId, customer.Item1, customer.Item2, r.Status,
                r.DeviceType, r.Brand, r.Model, r.Imei, r.Serial, r.Color,
                r.Issue, r.CosmeticState, r.Accessories, r.Diagnosis, r.WorkPerformed,
                r.Notes, r.InternalNotes, r.EstimateCents, r.DepositCents, r.TotalCents,
                RepairWorkflow.BalanceDue(r.TotalCents ?? r.EstimateCents, r.DepositCents),
                r.TechnicianId, OperatorName(r.TechnicianId), r.OperatorId, OperatorName(r.OperatorId),
                r.PromisedAt, r.CompletedAt, r.DeliveredAt, r.CancelledAt, r.CancelReason, r.SaleId,
                withSecrets.Contains(id),
                events[id].Select(e => new RepairEventDto(e.Id, e.At, e.OperatorId, OperatorName(e.OperatorId), e.Kind, e.FromStatus, e.ToStatus, e.Note)).ToList(),
                parts[id].Select(p => new RepairPartDto(p.Id, p.ProductId, p.ProductCode, p.Description, p.Quantity, p.Status, p.UnitCostCents, p.UnitPriceCents, p.CreatedAt)).ToList(),
                aliases.GetValueOrDefault(r.Id) ?? Ean13.Make(Ean13.RepairPrefix, r.Id), r.CreatedAt, r.UpdatedAt, r.Version,
                r.CustodySite);
        }).ToList();
    }

    /// <summary>
    /// Adds the product code from the LEFT JOIN. Free-text parts get null.
    /// </summary>
    private sealed class PartRow : RepairPart
    {
        public string? ProductCode { get; set; }
    }

    /// <summary>
    /// Counts repairs opened at siteCode in three ways: open, 'pronto', and open but not 'pronto'
    /// with a promised date on or before today.
    /// </summary>
    public (int Active, int Ready, int Late) Counters(string siteCode, string today)
    {
        return db.Read(c =>
        {
            // Late compares the first ten characters of promised_at as text with today, so a
            // business date and a full timestamp are compared by day. A repair with no promised_at
            // is never late, because substr of NULL is NULL.
            var row = c.QuerySingle<(long Active, long Ready, long Late)>(
                @"SELECT
            (SELECT COUNT(*) FROM repairs WHERE site_code = @siteCode AND status IN ('accettato','in_diagnosi','attesa_conferma','attesa_ricambi','in_lavorazione','pronto')),
            (SELECT COUNT(*) FROM repairs WHERE site_code = @siteCode AND status = 'pronto'),
            (SELECT COUNT(*) FROM repairs WHERE site_code = @siteCode AND status IN ('accettato','in_diagnosi','attesa_conferma','attesa_ricambi','in_lavorazione') AND substr(promised_at, 1, 10) <= @today)",
                new { siteCode, today });
            // The 64-bit counts are narrowed to int for the returned tuple.
            return ((int)row.Active, (int)row.Ready, (int)row.Late);
        });
    }

    /// <summary>
    /// Latest repairs opened at the site, newest id first, excluding 'storico', capped at limit.
    /// </summary>
    public IReadOnlyList<RepairDto> Recent(string siteCode, int limit) =>
        db.Read(c =>
        {
            var ids = c.Query<long>("SELECT id FROM repairs WHERE site_code = @siteCode AND status <> 'storico' ORDER BY id DESC LIMIT @limit", new { siteCode, limit }).ToList();
            return LoadMany(c, null, ids);
        });

    // ----- Suggerimenti modello/marca (autocompletamento) -------------------

    public IReadOnlyList<string> Suggestions(string field, string? brand, string? query)
    {
        return db.Read(c =>
        {
            // A null query is passed to Like as an empty string.
            var like = StoreHelpers.Like(query ?? "");
            // 'brand' and 'model' merge values from repairs and products with UNION, and 'model'
            // can be narrowed to a brand regardless of case. 'device_type' reads repairs only, and
            // any other field returns an empty list. Each list is capped at 30 values.
            return field switch
            {
                "brand" => c.Query<string>(
                    "SELECT DISTINCT brand FROM (SELECT brand FROM repairs WHERE brand IS NOT NULL UNION SELECT brand FROM products WHERE brand IS NOT NULL) WHERE brand LIKE @like COLLATE NOCASE ORDER BY brand COLLATE NOCASE LIMIT 30",
                    new { like }).ToList(),
                "model" => c.Query<string>(
                    "SELECT DISTINCT model FROM (SELECT brand, model FROM repairs WHERE model IS NOT NULL UNION SELECT brand, model FROM products WHERE model IS NOT NULL) WHERE (@brand IS NULL OR brand = @brand COLLATE NOCASE) AND model LIKE @like COLLATE NOCASE ORDER BY model COLLATE NOCASE LIMIT 30",
                    new { brand, like }).ToList(),
                "device_type" => c.Query<string>(
                    "SELECT DISTINCT device_type FROM repairs WHERE device_type IS NOT NULL AND device_type LIKE @like COLLATE NOCASE ORDER BY device_type LIMIT 30",
                    new { like }).ToList(),
                _ => new List<string>()
            };
        });
    }
}
