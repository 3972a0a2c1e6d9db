/*
 * Manages supplier-quote search jobs for a repair part and the quotes they produce. Request checks
 * permission and site access, then queues a job or returns the part's open one. An agent calls
 * Claim to take the oldest queued job, which first puts stale claims back in the queue. Connectors
 * report each supplier's offers through Result, which replaces that supplier's automatic quotes
 * and advances the job's per-supplier map and overall status. AddManual inserts quotes with a
 * caller-given source, and the read methods list jobs, quotes and open requests. Every write runs
 * inside db.InTransaction, with timestamps taken from the injected clock.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

public sealed class SupplierQuoteStore(SqliteDatabase db, IClock clock)
{
    /// <summary>
    /// A 'working' job whose claimed_at is older than now minus 5 minutes is requeued on the next
    /// Claim; for example, a job claimed at 10:00 goes back to 'queued' when Claim runs at 10:06.
    /// </summary>
    public const int StaleMinutes = 5;
    /// <summary>
    /// The permission check runs before the transaction opens; the site check has to wait until the
    /// part's site has been read.
    /// </summary>
    public SupplierQuoteJobDto Request(SupplierQuoteRequest r, Principal principal, Actor actor) { principal.Require(Permission.SiteQuotesEdit); var now = Iso.Now(clock); return db.InTransaction((c, t) =>
    {
        // The join to repairs supplies the site code plus the brand and model used for the
        // fallback query; a missing part throws before anything is written.
        var part = c.QuerySingleOrDefault<PartRow>("SELECT rp.id, rp.description, r.site_code, r.brand, r.model FROM repair_parts rp JOIN repairs r ON r.id = rp.repair_id WHERE rp.id = @id", new { id = r.RepairPartId }, t) ?? throw new NotFoundException("Ricambio non trovato.");
        principal.RequireSite(part.SiteCode);
        var query = PortalText.Clean(r.Query, 200);
        // An empty cleaned query falls back to brand, model and part description joined with
        // spaces, so a blank request still searches for the part itself.
        if (query.Length == 0) { query = PortalText.NormalizeSpaces($"{part.Brand} {part.Model} {part.Description}"); }
        // The minimum length applies to the fallback as well, so a part with a very short
        // description and no brand or model is rejected.
        if (query.Length < 3) { throw new ValidationException("Indica cosa cercare (almeno 3 caratteri)."); }
        // At most one open job is kept per part: if a queued or working job exists, its DTO is
        // returned and nothing is inserted or audited.
        var existing = c.QueryFirstOrDefault<JobRow>("SELECT * FROM supplier_quote_jobs WHERE repair_part_id = @id AND status IN ('queued','working') ORDER BY id DESC LIMIT 1", new { id = r.RepairPartId }, t);
        if (existing is not null) { return ToDto(existing); }
        // Status and suppliers_json are not set here, so they take the table defaults.
        var id = c.ExecuteScalar<long>("INSERT INTO supplier_quote_jobs(repair_part_id, query, requested_by, created_at, updated_at) VALUES (@partId, @query, @op, @now, @now); SELECT last_insert_rowid();", new { partId = r.RepairPartId, query, op = principal.OperatorId, now }, t);
        StoreHelpers.Audit(c, t, actor, now, "request", "supplier_quote_job", id, null, new { partId = r.RepairPartId, query });
        // The row is read back so the DTO carries the defaults the insert did not set.
        return ToDto(c.QuerySingle<JobRow>("SELECT * FROM supplier_quote_jobs WHERE id = @id", new { id }, t));
    }); }
    /// <summary>
    /// Returns only the 20 most recent jobs for the part, newest first.
    /// </summary>
    public IReadOnlyList<SupplierQuoteJobDto> JobsForPart(long repairPartId) => db.Read(c => c.Query<JobRow>("SELECT * FROM supplier_quote_jobs WHERE repair_part_id = @id ORDER BY id DESC LIMIT 20", new { id = repairPartId }).Select(ToDto).ToList());
    /// <summary>
    /// Sorted by total cost (unit price plus shipping), with ties broken by id.
    /// </summary>
    public IReadOnlyList<SupplierQuoteDto> Quotes(long repairPartId) => db.Read(c => c.Query<QuoteRow>("SELECT * FROM supplier_quotes WHERE repair_part_id = @id ORDER BY unit_price_cents + shipping_cents, id", new { id = repairPartId }).Select(ToDto).ToList());
    /// <summary>
    /// The limit is clamped to 1..500, so 0 returns one row and 1000 returns 500. Each open job
    /// yields a row, and Id is the repair part id, not the job id.
    /// </summary>
    public IReadOnlyList<object> OpenRequests(int limit = 100) => db.Read(c => c.Query<OpenRow>(
        "SELECT rp.id, rp.description part_name, p.code part_code, r.site_code store, r.number, r.numbering, r.brand, r.model, j.query\r\n        FROM supplier_quote_jobs j JOIN repair_parts rp ON rp.id = j.repair_part_id JOIN repairs r ON r.id = rp.repair_id LEFT JOIN products p ON p.id = rp.product_id WHERE j.status IN ('queued','working') ORDER BY j.id DESC LIMIT @limit", new { limit = Math.Clamp(limit, 1, 500) })
        .Select(o => (object)new { o.Id, code = $"{o.Numbering}-{o.Number}", o.PartName, o.PartCode, o.Store, SpareOrder = $"{o.Numbering}-{o.Number}", o.Brand, o.Model, o.Query }).ToList());
    /// <summary>Prende il primo lavoro in coda e lo marca in lavorazione; un lavoro reclamato da oltre <see cref="StaleMinutes"/> minuti torna prima in coda, così un riavvio non lascia ricerche appese.</summary>
    public ClaimedJob? Claim(string agentId) { var now = clock.UtcNow; return db.InTransaction((c, t) =>
    {
        // Claims are compared as stored text against a value formatted by the same Iso helper, so
        // both must share one format for the staleness test to order correctly.
        c.Execute("UPDATE supplier_quote_jobs SET status = 'queued', claimed_at = NULL, claimed_by_agent = NULL, updated_at = @now WHERE status = 'working' AND claimed_at < @stale", new { now = Iso.Format(now), stale = Iso.Format(now.AddMinutes(-StaleMinutes)) }, t);
        // Picks the lowest job id, so queued jobs are handed out in creation order.
        var row = c.QueryFirstOrDefault<ClaimRow>("SELECT j.id, j.repair_part_id, j.query, rp.description part_name, p.code part_code, r.device_type, r.brand, r.model FROM supplier_quote_jobs j JOIN repair_parts rp ON rp.id = j.repair_part_id JOIN repairs r ON r.id = rp.repair_id LEFT JOIN products p ON p.id = rp.product_id\r\n                WHERE j.status = 'queued' ORDER BY j.id LIMIT 1", null, t);
        if (row is null) { return null; }
        // The status = 'queued' condition makes the claim conditional: if no row changes, null is
        // returned instead of a job.
        return c.Execute("UPDATE supplier_quote_jobs SET status = 'working', claimed_at = @now, claimed_by_agent = @agentId, updated_at = @now WHERE id = @id AND status = 'queued'", new { now = Iso.Format(now), agentId, id = row.Id }, t) == 0 ? null : new ClaimedJob(row.Id, row.RepairPartId, row.Query, row.PartName, row.PartCode, row.DeviceType, row.Brand, row.Model);
    }); }
    /// <summary>
    /// SpareOrderId carries the repair_part_id of the job, not an order id.
    /// </summary>
    public sealed record ClaimedJob(long Id, long SpareOrderId, string Query, string PartName, string? PartCode, string DeviceType, string? Brand, string? Model);
    /// <summary>
    /// Prices are in cents and nullable; Result skips an offer with no positive unit price and
    /// treats a missing shipping cost as 0.
    /// </summary>
    public sealed record OfferInput(string Description, string? ProductCode, string? Quality, string? Availability, long? UnitPriceCents, long? ShippingCents, string? ProductUrl);
    private sealed class PartRow { public long Id { get; set; } public string Description { get; set; } = ""; public string SiteCode { get; set; } = ""; public string? Brand { get; set; } public string? Model { get; set; } }
    /// <summary>
    /// SuppliersJson defaults to "{}" so ToDto and Result can deserialize it even when the column
    /// was never set.
    /// </summary>
    private sealed class JobRow { public long Id { get; set; } public long RepairPartId { get; set; } public string Query { get; set; } = ""; public string Status { get; set; } = ""; public string SuppliersJson { get; set; } = "{}"; public string? Error { get; set; } public string? ClaimedByAgent { get; set; } public string? ClaimedAt { get; set; } public string CreatedAt { get; set; } = ""; public string UpdatedAt { get; set; } = ""; }
    private sealed class QuoteRow { public long Id { get; set; } public long RepairPartId { get; set; } public string Supplier { get; set; } = ""; public string Description { get; set; } = ""; public string? ProductCode { get; set; } public string? Quality { get; set; } public string? Availability { get; set; } public long UnitPriceCents { get; set; } public long ShippingCents { get; set; } public string? ProductUrl { get; set; } public string Source { get; set; } = ""; public string CreatedAt { get; set; } = ""; }
    private sealed class OpenRow { public long Id { get; set; } public string PartName { get; set; } = ""; public string? PartCode { get; set; } public string Store { get; set; } = ""; public long Number { get; set; } public string Numbering { get; set; } = ""; public string? Brand { get; set; } public string? Model { get; set; } public string Query { get; set; } = ""; }
    private sealed class ClaimRow { public long Id { get; set; } public long RepairPartId { get; set; } public string Query { get; set; } = ""; public string PartName { get; set; } = ""; public string? PartCode { get; set; } public string DeviceType { get; set; } = ""; public string? Brand { get; set; } public string? Model { get; set; } }
    /// <summary>Controlla che il ricambio esista e che l'operatore abbia accesso alla sua sede.</summary>
    public void RequirePartAccess(long id, Principal principal) { var site = db.Read(c => c.ExecuteScalar<string>("SELECT r.site_code FROM repair_parts p JOIN repairs r ON r.id=p.repair_id WHERE p.id=@id", new { id })) ?? throw new NotFoundException("Ricambio non trovato."); principal.RequireSite(site); }
    /// <summary>Registra la risposta di un connettore per un fornitore: sostituisce solo le quotazioni automatiche di quel fornitore, così quelle degli altri fornitori non si perdono.</summary>
    public int Result(long jobId, string supplier, IReadOnlyList<OfferInput> offers, string? error)
    {
        // The supplier code is validated before any transaction opens.
        if (!SupplierCodes.All.Contains(supplier)) { throw new ValidationException("Fornitore non valido."); }
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            var j = c.QuerySingleOrDefault<JobRow>("SELECT * FROM supplier_quote_jobs WHERE id = @id", new { id = jobId }, t) ?? throw new NotFoundException("Ricerca automatica non trovata.");
            // The delete runs even when offers is empty, so a report with no offers clears that
            // supplier's earlier automatic quotes; quotes with any other source are untouched.
            c.Execute("DELETE FROM supplier_quotes WHERE repair_part_id = @partId AND supplier = @supplier AND source = 'connector-auto'", new { partId = j.RepairPartId, supplier }, t);
            var saved = 0;
            // Only the first 10 offers are considered, and skipped ones still use up slots: with
            // 12 offers whose first 3 are invalid, at most 7 are saved.
            foreach (var o in offers.Take(10))
            {
                // Un'offerta senza URL valido, descrizione o prezzo non viene salvata.
                var url = PortalText.SupplierUrl(o.ProductUrl, supplier);
                // The URL must pass SupplierUrl for this supplier, the cleaned description must be
                // non-empty, and the price must be above zero, so a null or zero price is dropped.
                if (url is null || PortalText.Clean(o.Description, 300).Length == 0 || o.UnitPriceCents is not > 0) { continue; }
                // Negative shipping is stored as 0, and empty optional fields are stored as NULL
                // through Nz.
                c.Execute("INSERT INTO supplier_quotes(repair_part_id, supplier, description, product_code, quality, availability, unit_price_cents, shipping_cents, product_url, source, created_at) VALUES (@partId, @supplier, @description, @code, @quality, @availability, @price, @shipping, @url, 'connector-auto', @now)", new { partId = j.RepairPartId, supplier, description = PortalText.Clean(o.Description, 300), code = Nz(PortalText.Clean(o.ProductCode, 100)), quality = Nz(PortalText.Clean(o.Quality, 100)), availability = Nz(PortalText.Clean(o.Availability, 120)), price = Math.Max(0, o.UnitPriceCents ?? 0), shipping = Math.Max(0, o.ShippingCents ?? 0), url, now }, t);
                saved++;
            }
            var suppliers = Json.Deserialize<Dictionary<string, string>>(j.SuppliersJson) ?? [];
            // Only automatic suppliers get an entry: "done" if any offer was saved, else "empty".
            // Manual supplier codes never change job progress.
            if (SupplierCodes.Automatic.Contains(supplier)) { suppliers[supplier] = saved > 0 ? "done" : "empty"; }
            var newError = PortalText.Clean(error, 500);
            // A new error is appended to the existing one, so "A failed" followed by "B failed"
            // becomes "A failed B failed"; an empty new error keeps the old text.
            var combinedError = newError.Length > 0 ? PortalText.NormalizeSpaces(j.Error + " " + newError) : j.Error;
            // A missing key counts as not finished, so the job stays open until every automatic
            // supplier has reported.
            var done = SupplierCodes.Automatic.All(s => suppliers.TryGetValue(s, out var v) && v != "pending");
            // Once all have reported, the job is "completed" if any value in the map is "done",
            // else "error". With two suppliers, "done" plus "empty" gives completed, and two
            // "empty" give error; an unfinished job keeps its current status.
            var status = done ? suppliers.Values.Any(v => v == "done") ? "completed" : "error" : j.Status;
            // An empty combined error is stored as NULL; the method returns the number of offers
            // saved for this supplier.
            c.Execute("UPDATE supplier_quote_jobs SET suppliers_json = @suppliers, error = @error, status = @status, updated_at = @now WHERE id = @id", new { suppliers = Json.Serialize(suppliers), error = Nz(combinedError ?? ""), status, now, id = jobId }, t);
            return saved;
        });
    }
    /// <summary>Aggiunge una quotazione inserita a mano o importata, con la provenienza indicata.</summary>
    public long AddManual(SupplierQuoteManualRequest r, string source, long? operatorId)
    {
        if (!SupplierCodes.All.Contains(r.Supplier)) { throw new ValidationException("Fornitore non valido."); }
        var description = PortalText.Clean(r.Description, 300);
        // Unlike Result, a zero unit price is accepted here.
        new Validator().Must(description.Length > 0, "Descrizione mancante.").Must(r.UnitPriceCents >= 0, "Prezzo non valido.").ThrowIfInvalid();
        var url = PortalText.SupplierUrl(r.ProductUrl, r.Supplier);
        // The URL is optional, but a non-blank one must pass SupplierUrl for the chosen supplier.
        if (!string.IsNullOrWhiteSpace(r.ProductUrl) && url is null) { throw new ValidationException("Indirizzo prodotto non valido."); }
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            // The part's existence is checked inside the same transaction as the insert.
            if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM repair_parts WHERE id = @id", new { id = r.RepairPartId }, t) == 0) { throw new NotFoundException("Richiesta ricambio non trovata."); }
            return c.ExecuteScalar<long>("INSERT INTO supplier_quotes(repair_part_id, supplier, description, product_code, quality, availability, unit_price_cents, shipping_cents, product_url, source, captured_by, created_at) VALUES (@partId, @supplier, @description, @code, @quality, @availability, @price, @shipping, @url, @source, @op, @now); SELECT last_insert_rowid();", new { partId = r.RepairPartId, supplier = r.Supplier, description, code = Nz(PortalText.Clean(r.ProductCode, 100)), quality = Nz(PortalText.Clean(r.Quality, 100)), availability = Nz(PortalText.Clean(r.Availability, 120)), price = Math.Max(0, r.UnitPriceCents), shipping = Math.Max(0, r.ShippingCents ?? 0), url, source, op = operatorId, now }, t);
        });
    }
    /// <summary>
    /// Turns empty strings into null so optional columns store NULL rather than "".
    /// </summary>
    private static string? Nz(string value) => value.Length == 0 ? null : value;
    /// <summary>
    /// A null result from deserializing suppliers_json becomes an empty map, so callers never get a
    /// null supplier map.
    /// </summary>
    private static SupplierQuoteJobDto ToDto(JobRow j) => new(j.Id, j.RepairPartId, j.Query, j.Status, Json.Deserialize<Dictionary<string, string>>(j.SuppliersJson) ?? [], j.Error, j.CreatedAt, j.UpdatedAt);
    private static SupplierQuoteDto ToDto(QuoteRow q) => new(q.Id, q.RepairPartId, q.Supplier, q.Description, q.ProductCode, q.Quality, q.Availability, q.UnitPriceCents, q.ShippingCents, q.ProductUrl, q.Source, q.CreatedAt);
}
