/*
 * Keeps per-site stock quantities, the stock movement ledger and IMEI/serial units in SQLite
 * through Dapper, and computes low-stock counts and stock value. Every quantity change goes
 * through the static ApplyMovement inside a caller's transaction: it updates the stock_levels row
 * and writes one stock_movements row. Adjust, Transfer, Inventory and CreateSerial each open one
 * transaction that also writes an audit entry and a change record. They publish the change through
 * the notifier only after the transaction returns. The static serial helpers take the caller's
 * connection and transaction, so other stores can join them to their own writes.
 */
using System.Data;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>Magazzino: giacenze per sede, movimenti, trasferimenti, inventario, IMEI/seriali e valorizzazione.</summary>
public sealed class StockStore
{
    /// <summary>
    /// Shared SQLite access; writes go through InTransaction and plain reads through Read.
    /// </summary>
    private readonly SqliteDatabase _db;
    private readonly IClock _clock;
    /// <summary>
    /// Called only after InTransaction has returned, so a rolled-back operation publishes nothing.
    /// </summary>
    private readonly IChangeNotifier _notifier;

    public StockStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier)
    {
        _db = db;
        _clock = clock;
        _notifier = notifier;
    }

    /// <summary>
    /// Returns null when no row exists yet. ApplyMovement and Inventory create stock_levels rows on
    /// demand with zero quantity, so a product never moved at a site has no level.
    /// </summary>
    public StockLevel? Level(long productId, string siteCode)
        => _db.Read(c => c.QuerySingleOrDefault<StockLevel>(
            "SELECT * FROM stock_levels WHERE product_id = @productId AND site_code = @siteCode",
            new { productId, siteCode }));

    /// <summary>
    /// Must run inside the caller's transaction, which owns commit and rollback. It checks the
    /// input, creates the level row if it is missing, applies delta to the quantity, appends the
    /// ledger row and returns that row as stored. Any exception leaves the work for the caller's
    /// transaction to roll back.
    /// </summary>
    public static StockMovement ApplyMovement(IDbConnection c, IDbTransaction t, string now, Actor actor, long productId, string siteCode,
        string movementType, double delta, string? reason, string? refType, long? refId, long? unitCostCents = null,
        string? counterpartSite = null, bool allowNegative = false, string? location = null)
    {
        if (!double.IsFinite(delta))
            throw new ValidationException("Quantità non valida.");
        // The movement type must be one of the known MovementTypes; the site code is checked the
        // same way.
        if (!MovementTypes.All.Contains(movementType))
            throw new ValidationException("Tipo movimento non valido: " + movementType + ".");
        if (!SiteCodes.IsValid(siteCode))
            throw new ValidationException("Sede non valida.");

        // The product is read through the same transaction, so a product created earlier in it is
        // found; a deactivated product rejects every movement, including loads.
        var product = c.QuerySingleOrDefault<Product>("SELECT * FROM products WHERE id = @productId", new { productId }, t)
            ?? throw new NotFoundException("Articolo non trovato.");
        if (!product.Active)
            throw new ValidationException("L'articolo " + product.Code + " è disattivato.");

        // INSERT OR IGNORE makes sure there is a level row to read and update. An existing row,
        // with its quantity and reservations, stays untouched.
        c.Execute("INSERT OR IGNORE INTO stock_levels(product_id, site_code, quantity, reserved, updated_at) VALUES (@productId, @siteCode, 0, 0, @now)",
            new { productId, siteCode, now }, t);
        var level = c.QuerySingle<StockLevel>(
            "SELECT * FROM stock_levels WHERE product_id = @productId AND site_code = @siteCode",
            new { productId, siteCode }, t);

        // Example: quantity 2 and delta -3 give next -1. This throws unless the product does not
        // manage stock or allowNegative is set. The -0.0001 tolerance lets float rounding such as
        // -0.00005 through.
        double next = level.Quantity + delta;
        if (product.ManageStock && next < -0.0001 && !allowNegative)
            throw new ValidationException($"Disponibilità insufficiente per «{product.Description}» in {siteCode}: in magazzino {level.Quantity:0.##}, richiesti {-delta:0.##}.");

        // COALESCE keeps the stored location when the cleaned location is null, so passing no
        // location never erases it.
        c.Execute("UPDATE stock_levels SET quantity = @next, location = COALESCE(@location, location), updated_at = @now WHERE product_id = @productId AND site_code = @siteCode",
            new { next, location = StoreHelpers.Clean(location), now, productId, siteCode }, t);

        // last_insert_rowid() runs on the same connection in the same batch, so it returns this
        // row's id.
        long id = c.ExecuteScalar<long>(@"INSERT INTO stock_movements(product_id, site_code, movement_type, quantity_delta, unit_cost_cents, reason, ref_type, ref_id, counterpart_site_code, operator_id, terminal_id, created_at)
            VALUES (@productId, @siteCode, @movementType, @delta, @unitCostCents, @reason, @refType, @refId, @counterpartSite, @op, @term, @now); SELECT last_insert_rowid();",
            new
            {
                productId,
                siteCode,
                movementType,
                delta,
                unitCostCents,
                reason = StoreHelpers.Clean(reason),
                refType,
                refId,
                counterpartSite,
                op = actor.OperatorId,
                term = actor.TerminalId,
                now
            }, t);

        // Only a load with a positive unit cost touches the product. It always sets the last
        // purchase cost, but fills cost_cents only when that cost was still null, so a cost
        // already set is kept.
        if (movementType == "carico" && unitCostCents is > 0)
        {
            c.Execute("UPDATE products SET last_purchase_cost_cents = @cost, cost_cents = COALESCE(cost_cents, @cost), updated_at = @now WHERE id = @productId",
                new { cost = unitCostCents, now, productId }, t);
        }

        // Re-reads the row so the caller gets the database's own values, including the generated
        // id.
        return c.QuerySingle<StockMovement>("SELECT * FROM stock_movements WHERE id = @id", new { id }, t);
    }

    /// <summary>
    /// Manual stock change in one transaction, or only a new storage location when the quantity is
    /// zero and a location is given. Returns the resulting movement as a DTO.
    /// </summary>
    public StockMovementDto Adjust(StockAdjustRequest request, Actor actor)
    {
        // Only the manual types carico, scarico, rettifica and reso are accepted here; transfer
        // and inventory types have their own methods.
        new Validator()
            .Must(double.IsFinite(request.QuantityDelta), "Quantità non valida.")
            .OneOf(request.SiteCode, SiteCodes.All, "Sede")
            .OneOf(request.MovementType, ["carico", "scarico", "rettifica", "reso"], "Tipo movimento")
            .Require(request.Reason, "Motivo", 240)
            .Must(Math.Abs(request.QuantityDelta) > 0.0001 || request.Location != null, "Indicare una variazione di quantità o una nuova ubicazione.")
            .ThrowIfInvalid();

        string now = Iso.Now(_clock);
        // The sign comes from the type, not from the caller. For example, scarico with 3 or -3
        // gives -3, carico and reso always give a positive amount, and rettifica keeps the sign it
        // was given.
        double delta = request.MovementType switch
        {
            "carico" or "reso" => Math.Abs(request.QuantityDelta),
            "scarico" => -Math.Abs(request.QuantityDelta),
            _ => request.QuantityDelta
        };

        var (movement, change) = _db.InTransaction((c, t) =>
        {
            StockMovement m;
            // A zero change only moves the location. Unlike ApplyMovement, this sets the location
            // even when it is null, and the StockMovement is built in memory only, with no
            // stock_movements row written.
            if (Math.Abs(delta) < 0.0001)
            {
                c.Execute("UPDATE stock_levels SET location = @location, updated_at = @now WHERE product_id = @productId AND site_code = @siteCode",
                    new { location = StoreHelpers.Clean(request.Location), now, productId = request.ProductId, siteCode = request.SiteCode }, t);
                m = new StockMovement
                {
                    ProductId = request.ProductId,
                    SiteCode = request.SiteCode,
                    MovementType = "rettifica",
                    QuantityDelta = 0,
                    Reason = "Cambio ubicazione: " + request.Reason,
                    CreatedAt = now
                };
            }
            else
            {
                // The last boolean lets only rettifica drive the quantity below zero; the manual
                // reference type has no ref id.
                m = ApplyMovement(c, t, now, actor, request.ProductId, request.SiteCode, request.MovementType, delta, request.Reason,
                    "manual", null, request.UnitCostCents, null, request.MovementType == "rettifica", request.Location);
            }
            // The audit row and the change record are written in the same transaction as the
            // movement, so they commit or roll back together.
            StoreHelpers.Audit(c, t, actor, now, "stock_adjust", "product", request.ProductId, null, m);
            return (m, StoreHelpers.Change(c, t, now, "stock", request.ProductId, "update", request.SiteCode));
        });

        _notifier.Publish(change);
        return ToDto(movement);
    }

    /// <summary>
    /// Moves a positive quantity between two different sites as a linked pair of movements. Returns
    /// the outgoing movement and then the incoming one.
    /// </summary>
    public IReadOnlyList<StockMovementDto> Transfer(StockTransferRequest request, Actor actor)
    {
        new Validator()
            .OneOf(request.FromSiteCode, SiteCodes.All, "Sede di partenza")
            .OneOf(request.ToSiteCode, SiteCodes.All, "Sede di arrivo")
            .Positive(request.Quantity, "Quantità")
            .Must(request.FromSiteCode != request.ToSiteCode, "Le due sedi devono essere diverse.")
            .ThrowIfInvalid();

        string now = Iso.Now(_clock);
        var (movements, changes) = _db.InTransaction((c, t) =>
        {
            // A blank reason falls back to a generated text naming both sites.
            string reason = StoreHelpers.Clean(request.Reason) ?? "Trasferimento " + request.FromSiteCode + " → " + request.ToSiteCode;
            // The outgoing leg runs first, so a shortage at the source site throws before anything
            // reaches the destination.
            var outgoing = ApplyMovement(c, t, now, actor, request.ProductId, request.FromSiteCode, "trasferimento_uscita", -request.Quantity,
                reason, "transfer", null, null, request.ToSiteCode);
            // The incoming leg points to the outgoing id. The UPDATE below then points the
            // outgoing row to the incoming id, so each ledger row references the other.
            var incoming = ApplyMovement(c, t, now, actor, request.ProductId, request.ToSiteCode, "trasferimento_entrata", request.Quantity,
                reason, "transfer", outgoing.Id, null, request.FromSiteCode);
            c.Execute("UPDATE stock_movements SET ref_id = @incomingId WHERE id = @outgoingId",
                new { incomingId = incoming.Id, outgoingId = outgoing.Id }, t);
            StoreHelpers.Audit(c, t, actor, now, "stock_transfer", "product", request.ProductId, null,
                new { request.FromSiteCode, request.ToSiteCode, request.Quantity });
            // One change record per site, so listeners for either site see the transfer.
            var events = new[]
            {
                StoreHelpers.Change(c, t, now, "stock", request.ProductId, "update", request.FromSiteCode),
                StoreHelpers.Change(c, t, now, "stock", request.ProductId, "update", request.ToSiteCode)
            };
            return (new[] { outgoing, incoming }, events);
        });

        // Published after commit, in the order the records were created.
        foreach (var change in changes)
            _notifier.Publish(change);
        return movements.Select(ToDto).ToList();
    }

    /// <summary>
    /// Reads in one transaction the level, reservations and latest movement id of one active
    /// product at one site. The latest-id query matches the check in Inventory, so these values can
    /// be sent back there as the expected ones.
    /// </summary>
    public InventorySnapshotDto InventorySnapshot(long productId, string siteCode)
        => _db.InTransaction((c, t) =>
        {
            if (!SiteCodes.IsValid(siteCode))
                throw new ValidationException("Sede non valida.");
            var product = c.QuerySingleOrDefault<Product>("SELECT * FROM products WHERE id=@productId AND active=1", new { productId }, t)
                ?? throw new NotFoundException("Articolo non trovato.");
            var level = c.QuerySingleOrDefault<StockLevel>(
                "SELECT * FROM stock_levels WHERE product_id=@productId AND site_code=@siteCode", new { productId, siteCode }, t);
            // Zero when the product has never moved at this site.
            long lastMovementId = c.ExecuteScalar<long>(
                "SELECT COALESCE(MAX(id),0) FROM stock_movements WHERE product_id=@productId AND site_code=@siteCode", new { productId, siteCode }, t);
            // A missing level row is reported as zero quantity and zero reserved.
            return new InventorySnapshotDto(productId, siteCode, level?.Quantity ?? 0, level?.Reserved ?? 0, lastMovementId,
                product.SerialTracked, product.ManageStock);
        });

    /// <summary>
    /// Applies a stock count for one site. For each counted product it records an inventario
    /// movement for the gap between the counted and the stored quantity. Returns only the movements
    /// written.
    /// </summary>
    public IReadOnlyList<StockMovementDto> Inventory(InventoryCountRequest request, Actor actor)
    {
        new Validator()
            .OneOf(request.SiteCode, SiteCodes.All, "Sede")
            .Must(request.Items.Count > 0, "Nessun articolo contato.")
            .Must(request.Items.All(i => double.IsFinite(i.CountedQuantity) && i.CountedQuantity >= 0), "Le quantità contate non possono essere negative.")
            .ThrowIfInvalid();

        string now = Iso.Now(_clock);
        var (movements, change) = _db.InTransaction((c, t) =>
        {
            var list = new List<StockMovement>();
            // Duplicate entries for the same product collapse to the last one. For example,
            // product 7 counted 3 and then 5 is treated as 5.
            foreach (var item in request.Items.GroupBy(i => i.ProductId).Select(g => g.Last()))
            {
                c.Execute("INSERT OR IGNORE INTO stock_levels(product_id, site_code, quantity, reserved, updated_at) VALUES (@p, @s, 0, 0, @now)",
                    new { p = item.ProductId, s = request.SiteCode, now }, t);
                double current = c.ExecuteScalar<double>("SELECT quantity FROM stock_levels WHERE product_id = @p AND site_code = @s",
                    new { p = item.ProductId, s = request.SiteCode }, t);

                // The expected values form a concurrency check: they must be given all together or
                // not at all. With none given, the count is applied without checking.
                if (item.ExpectedMovementId.HasValue || item.ExpectedQuantity.HasValue || item.ExpectedReserved.HasValue)
                {
                    if (!item.ExpectedMovementId.HasValue || !item.ExpectedQuantity.HasValue || !item.ExpectedReserved.HasValue)
                        throw new ValidationException("Ricarica il conteggio prima di confermare.");

                    // QuerySingle throws if the product row is missing, because this branch runs
                    // before ApplyMovement's own lookup.
                    var product = c.QuerySingle<Product>("SELECT * FROM products WHERE id=@p", new { p = item.ProductId }, t);
                    if (!product.ManageStock || product.SerialTracked)
                        throw new ValidationException("Il conteggio rapido richiede un articolo non serializzato con gestione magazzino.");

                    double reserved = c.ExecuteScalar<double>("SELECT reserved FROM stock_levels WHERE product_id=@p AND site_code=@s",
                        new { p = item.ProductId, s = request.SiteCode }, t);
                    long lastMovementId = c.ExecuteScalar<long>("SELECT COALESCE(MAX(id),0) FROM stock_movements WHERE product_id=@p AND site_code=@s",
                        new { p = item.ProductId, s = request.SiteCode }, t);
                    // Any change since the snapshot rejects the count, be it a new movement,
                    // another quantity or other reservations. Nothing is written then, because the
                    // whole transaction rolls back.
                    if (lastMovementId != item.ExpectedMovementId || current != item.ExpectedQuantity || reserved != item.ExpectedReserved)
                        throw new ConcurrencyException("Giacenza o prenotazioni cambiate: riconta e ricarica il conteggio.", null);
                    // A count below the reserved pieces would leave reservations that the stock
                    // cannot cover.
                    if (item.CountedQuantity < reserved)
                        throw new ValidationException("Il conteggio non può essere inferiore ai pezzi prenotati: verifica prima le prenotazioni.");
                }

                // Example: stored 10 and counted 8 give diff -2. Gaps under 0.0001 are skipped, so
                // an exact count writes no movement.
                double diff = item.CountedQuantity - current;
                if (Math.Abs(diff) < 0.0001)
                    continue;
                // Negative stock is allowed here, since the count sets the quantity directly. The
                // default reason names the current day.
                list.Add(ApplyMovement(c, t, now, actor, item.ProductId, request.SiteCode, "inventario", diff,
                    StoreHelpers.Clean(request.Reason) ?? "Inventario del " + Iso.Today(_clock), "inventory", null, null, null, true, null));
            }
            // counted is the number of submitted items, duplicates included, while movements is
            // the number actually written.
            StoreHelpers.Audit(c, t, actor, now, "inventory", "stock", request.SiteCode, null,
                new { counted = request.Items.Count, movements = list.Count });
            // One change record for the whole site, with the fixed entity id inventory in place of
            // a product id.
            return (list, StoreHelpers.Change(c, t, now, "stock", "inventory", "update", request.SiteCode));
        });

        _notifier.Publish(change);
        return movements.Select(ToDto).ToList();
    }

    /// <summary>
    /// Filtered movement history, newest first, with product code, description and operator name
    /// joined in. All filter values are bound as parameters; only the fixed condition strings go
    /// into the SQL.
    /// </summary>
    public IReadOnlyList<StockMovementDto> Movements(long? productId, string? siteCode, string? from, string? to, int limit = 500)
    {
        var where = new List<string>();
        var p = new DynamicParameters();
        if (productId.HasValue)
        {
            where.Add("m.product_id = @productId");
            p.Add("productId", productId);
        }
        if (!string.IsNullOrWhiteSpace(siteCode))
        {
            where.Add("m.site_code = @siteCode");
            p.Add("siteCode", siteCode);
        }
        if (!string.IsNullOrWhiteSpace(from))
        {
            where.Add("m.created_at >= @from");
            // A 10-character value is a bare day. It is extended to the start of that day here and
            // to its last second below, so string comparison against created_at covers the whole
            // day.
            p.Add("from", from.Length == 10 ? from + "T00:00:00Z" : from);
        }
        if (!string.IsNullOrWhiteSpace(to))
        {
            where.Add("m.created_at <= @to");
            p.Add("to", to.Length == 10 ? to + "T23:59:59Z" : to);
        }
        // The limit is forced into 1..5000: for example, 0 becomes 1 and 10000 becomes 5000.
        p.Add("limit", Math.Clamp(limit, 1, 5000));
        // 1=1 keeps the WHERE clause valid when no filter is set.
        string clause = where.Count == 0 ? "1=1" : string.Join(" AND ", where);

        // LEFT JOIN keeps movements with no operator; the inner JOIN drops movements whose product
        // row no longer exists.
        return _db.Read(c => c.Query<MovementRow>(@"SELECT m.*, p.code AS product_code, p.description AS product_description, o.display_name AS operator_name
            FROM stock_movements m JOIN products p ON p.id = m.product_id LEFT JOIN operators o ON o.id = m.operator_id WHERE " + clause + " ORDER BY m.id DESC LIMIT @limit", p)
            .Select(r => new StockMovementDto(r.Id, r.ProductId, r.ProductCode, r.ProductDescription, r.SiteCode, r.MovementType, r.QuantityDelta,
                r.UnitCostCents, r.Reason, r.RefType, r.RefId, r.CounterpartSiteCode, r.OperatorName, r.CreatedAt))
            .ToList());
    }

    /// <summary>
    /// Fills in product code, description and operator name with separate reads. Called after
    /// commit, so it sees the committed rows.
    /// </summary>
    private StockMovementDto ToDto(StockMovement m)
    {
        // With no product row the default tuple is returned, so code and description are null.
        var product = _db.Read(c => c.QuerySingleOrDefault<(string, string)>(
            "SELECT code, description FROM products WHERE id = @id", new { id = m.ProductId }));
        string? operatorName = m.OperatorId is null
            ? null
            : _db.Read(c => c.ExecuteScalar<string>("SELECT display_name FROM operators WHERE id = @id", new { id = m.OperatorId }));
        return new StockMovementDto(m.Id, m.ProductId, product.Item1, product.Item2, m.SiteCode, m.MovementType, m.QuantityDelta,
            m.UnitCostCents, m.Reason, m.RefType, m.RefId, m.CounterpartSiteCode, operatorName, m.CreatedAt);
    }

    /// <summary>
    /// Lists serial units, newest first, with optional product, site, status and text filters,
    /// under the same 5000 row cap as Movements.
    /// </summary>
    public IReadOnlyList<SerialUnitDto> SerialUnits(long? productId, string? siteCode, string? status, string? query, int limit = 500)
    {
        var where = new List<string>();
        var p = new DynamicParameters();
        if (productId.HasValue)
        {
            where.Add("u.product_id = @productId");
            p.Add("productId", productId);
        }
        if (!string.IsNullOrWhiteSpace(siteCode))
        {
            where.Add("u.site_code = @siteCode");
            p.Add("siteCode", siteCode);
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            where.Add("u.status = @status");
            p.Add("status", status);
        }
        if (!string.IsNullOrWhiteSpace(query))
        {
            where.Add("(u.imei LIKE @like OR u.serial LIKE @like COLLATE NOCASE OR p.description LIKE @like COLLATE NOCASE)");
            p.Add("like", StoreHelpers.Like(query));
        }
        p.Add("limit", Math.Clamp(limit, 1, 5000));
        string clause = where.Count == 0 ? "1=1" : string.Join(" AND ", where);

        return _db.Read(c => c.Query<SerialRow>(
                "SELECT u.*, p.code AS product_code, p.description AS product_description FROM serial_units u JOIN products p ON p.id = u.product_id WHERE " + clause + " ORDER BY u.id DESC LIMIT @limit", p)
            .Select(ToDto)
            .ToList());
    }

    /// <summary>
    /// Looks up one unit by a scanned value after normalization. IMEI must match exactly, serial
    /// matches without regard to case, deleted units are ignored and the newest match wins.
    /// </summary>
    public SerialUnitDto? FindSerial(string value)
    {
        string v = BarcodeInput.Normalize(value);
        var row = _db.Read(c => c.QueryFirstOrDefault<SerialRow>(
            "SELECT u.*, p.code AS product_code, p.description AS product_description FROM serial_units u JOIN products p ON p.id = u.product_id WHERE (u.imei = @v OR u.serial = @v COLLATE NOCASE) AND u.status <> 'eliminato' ORDER BY u.id DESC LIMIT 1",
            new { v }));
        return row is null ? null : ToDto(row);
    }

    /// <summary>
    /// Registers one IMEI/serial unit as available at a site. If asked, it also loads one piece of
    /// stock, all in one transaction.
    /// </summary>
    public SerialUnitDto CreateSerial(SerialUnitCreateRequest request, Actor actor)
    {
        if (request.PurchaseCostCents is < 0)
            throw new ValidationException("Costo non valido.");

        string? imei = StoreHelpers.Clean(request.Imei);
        string? serial = StoreHelpers.Clean(request.Serial);
        new Validator()
            .OneOf(request.SiteCode, SiteCodes.All, "Sede")
            .Must(imei != null || serial != null, "Indicare IMEI o numero di serie.")
            .Must(imei == null || BarcodeInput.LooksLikeImei(imei) || imei.Length is >= 8 and <= 20, "IMEI non valido (15 cifre).")
            .ThrowIfInvalid();

        string now = Iso.Now(_clock);
        var (row, change) = _db.InTransaction((c, t) =>
        {
            if (c.QuerySingleOrDefault<Product>("SELECT * FROM products WHERE id=@id AND active=1", new { id = request.ProductId }, t) is null)
                throw new NotFoundException("Articolo non trovato o disattivato.");

            // IMEI must be unique across all products among units that are not deleted, while a
            // serial only has to be unique within its product.
            if (imei != null
                && c.ExecuteScalar<long>("SELECT COUNT(*) FROM serial_units WHERE imei = @imei AND status <> 'eliminato'", new { imei }, t) > 0)
                throw new ValidationException("IMEI " + imei + " già presente in magazzino.");

            if (serial != null
                && c.ExecuteScalar<long>("SELECT COUNT(*) FROM serial_units WHERE product_id = @p AND serial = @serial COLLATE NOCASE AND status <> 'eliminato'",
                    new { p = request.ProductId, serial }, t) > 0)
                throw new ValidationException("Seriale " + serial + " già presente per questo articolo.");

            long id = c.ExecuteScalar<long>(@"INSERT INTO serial_units(product_id, serial, imei, site_code, status, purchase_ref, purchase_cost_cents, notes, created_at, updated_at)
                VALUES (@ProductId, @serial, @imei, @SiteCode, 'disponibile', @PurchaseRef, @PurchaseCostCents, @Notes, @now, @now); SELECT last_insert_rowid();",
                new
                {
                    request.ProductId,
                    serial,
                    imei,
                    request.SiteCode,
                    PurchaseRef = StoreHelpers.Clean(request.PurchaseRef),
                    request.PurchaseCostCents,
                    Notes = StoreHelpers.Clean(request.Notes),
                    now
                }, t);

            // The carico movement references the new unit. With a positive purchase cost it also
            // updates the product's purchase cost through ApplyMovement.
            if (request.IncreaseStock)
            {
                ApplyMovement(c, t, now, actor, request.ProductId, request.SiteCode, "carico", 1, "Carico unità " + (imei ?? serial),
                    "serial_unit", id, request.PurchaseCostCents);
            }

            var created = c.QuerySingle<SerialRow>(
                "SELECT u.*, p.code AS product_code, p.description AS product_description FROM serial_units u JOIN products p ON p.id = u.product_id WHERE u.id = @id",
                new { id }, t);
            // The audit snapshot is read back inside the transaction, so it holds the stored
            // values.
            StoreHelpers.Audit(c, t, actor, now, "create", "serial_unit", id, null, ToDto(created));
            return (created, StoreHelpers.Change(c, t, now, "stock", request.ProductId, "update", request.SiteCode));
        });

        _notifier.Publish(change);
        return ToDto(row);
    }

    /// <summary>
    /// Marks a unit sold for a sale line within the caller's transaction. The unit must belong to
    /// the expected product, be available or reserved, and be at the given site unless it has no
    /// site. Only the serial_units row changes; stock quantity is not touched here.
    /// </summary>
    public static void MarkSerialSold(IDbConnection c, IDbTransaction t, string now, long serialUnitId, long saleLineId, long expectedProductId, string siteCode)
    {
        var unit = c.QuerySingleOrDefault<SerialUnit>("SELECT * FROM serial_units WHERE id = @id", new { id = serialUnitId }, t)
            ?? throw new NotFoundException("Unità IMEI/seriale non trovata.");
        if (unit.ProductId != expectedProductId)
            throw new ValidationException("L'unità selezionata appartiene a un altro articolo.");
        if (unit.Status != "disponibile" && unit.Status != "prenotato")
            throw new ValidationException($"L'unità {unit.Imei ?? unit.Serial} non è disponibile (stato: {unit.Status}).");
        if (unit.SiteCode != null && unit.SiteCode != siteCode)
            throw new ValidationException($"L'unità {unit.Imei ?? unit.Serial} si trova nella sede {unit.SiteCode}.");

        // Increasing version on every status change lets readers notice the row has moved on.
        c.Execute("UPDATE serial_units SET status = 'venduto', sale_line_id = @saleLineId, updated_at = @now, version = version + 1 WHERE id = @id",
            new { saleLineId, now, id = serialUnitId }, t);
    }

    /// <summary>
    /// Reverses sales for every sold unit linked to the sale line. With restock they become
    /// available and lose the link; otherwise they become reso and keep it. Units not in venduto
    /// are left as they are, and no match changes nothing.
    /// </summary>
    public static void MarkSerialReturned(IDbConnection c, IDbTransaction t, string now, long saleLineId, bool restock)
    {
        c.Execute("UPDATE serial_units SET status = @status, sale_line_id = CASE WHEN @restock = 1 THEN NULL ELSE sale_line_id END, updated_at = @now, version = version + 1 WHERE sale_line_id = @saleLineId AND status = 'venduto'",
            new { status = restock ? "disponibile" : "reso", restock = restock ? 1 : 0, now, saleLineId }, t);
    }

    private static SerialUnitDto ToDto(SerialRow r)
        => new(r.Id, r.ProductId, r.ProductCode, r.ProductDescription, r.Serial, r.Imei, r.SiteCode, r.Status, r.PurchaseRef,
            r.PurchaseCostCents, r.SaleLineId, r.Notes, r.CreatedAt, r.UpdatedAt, r.Version);

    /// <summary>
    /// Counts active stock-managed products at the site that are at or below a positive threshold:
    /// the site's min_quantity or the product's reorder_level. For example, quantity 2 with
    /// min_quantity 2 counts.
    /// </summary>
    public int LowStockCount(string siteCode)
        => _db.Read(c => (int)c.ExecuteScalar<long>(@"SELECT COUNT(*) FROM stock_levels s JOIN products p ON p.id = s.product_id WHERE s.site_code = @siteCode AND p.active = 1 AND p.manage_stock = 1
        AND ((s.min_quantity IS NOT NULL AND s.min_quantity > 0 AND s.quantity <= s.min_quantity) OR (p.reorder_level IS NOT NULL AND p.reorder_level > 0 AND s.quantity <= p.reorder_level))",
            new { siteCode }));

    /// <summary>
    /// Returns cost value, retail value and total quantity for positive stock of active products at
    /// the site. Each row is cut to an integer before summing, so 1.5 × 333 cents adds 499. A null
    /// cost counts as zero.
    /// </summary>
    public (long, long, double) StockValue(string siteCode)
        => _db.Read(c => c.QuerySingle<(long, long, double)>(@"SELECT COALESCE(SUM(CAST(s.quantity * COALESCE(p.cost_cents, 0) AS INTEGER)), 0), COALESCE(SUM(CAST(s.quantity * p.price_cents AS INTEGER)), 0), CAST(COALESCE(SUM(s.quantity), 0) AS REAL)
        FROM stock_levels s JOIN products p ON p.id = s.product_id WHERE s.site_code = @siteCode AND s.quantity > 0 AND p.active = 1",
            new { siteCode }));

    /// <summary>
    /// Row shape for Movements: the movement columns plus the joined aliases, which Dapper maps to
    /// these properties.
    /// </summary>
    private sealed class MovementRow : StockMovement
    {
        public string? OperatorName { get; set; }
        public string ProductCode { get; set; } = "";
        public string ProductDescription { get; set; } = "";
    }

    /// <summary>
    /// Row shape for serial queries: the unit columns plus the product code and description from
    /// the join.
    /// </summary>
    private sealed class SerialRow : SerialUnit
    {
        public string ProductCode { get; set; } = "";
        public string ProductDescription { get; set; } = "";
    }
}
