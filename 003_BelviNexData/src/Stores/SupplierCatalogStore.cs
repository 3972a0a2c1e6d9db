/*
 * Stores supplier price lists received as PDF files and moves them through import, review,
 * publication and withdrawal, with the parsed rows kept in a child table. Ingest validates and
 * hashes the bytes, parses them, and inserts the list and its rows in one transaction; Review and
 * Publish then change rows and status under an optimistic revision check. Each write runs inside a
 * database transaction and adds an audit entry in that same transaction. Catalog exposes the
 * enabled, reviewed rows of published lists to sellers and flags those whose source date is more
 * than three days old.
 */
using System.Globalization;
using System.Security.Cryptography;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Importing;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

public sealed class SupplierCatalogStore
{
    private readonly SqliteDatabase _db;
    private readonly IClock _clock;

    public SupplierCatalogStore(SqliteDatabase db, IClock clock) { _db = db; _clock = clock; }

    /// <summary>
    /// Only lists that kept their original PDF bytes are counted, the same filter that Imports,
    /// ReadDetail, Publish and Catalog apply.
    /// </summary>
    public int ImportsForIntakeCount() => _db.Read(c => (int)c.ExecuteScalar<long>("SELECT COUNT(*) FROM supplier_price_lists WHERE original_bytes IS NOT NULL"));

    /// <summary>
    /// Both permissions are required; Require is called for each of them in turn.
    /// </summary>
    public static void Manage(Principal p) { p.Require(Permission.SupplierPriceListsManage); p.Require(Permission.ProductsEdit); }

    public IReadOnlyList<SupplierImportInfo> Imports(Principal p)
    {
        Manage(p);
        // Newest lists come first by id, and at most 200 are returned.
        return _db.Read(c => c.Query<Doc>("SELECT * FROM supplier_price_lists WHERE original_bytes IS NOT NULL ORDER BY id DESC LIMIT 200").Select(Info).ToArray());
    }

    public SupplierImportDetail Detail(long id, Principal p) { Manage(p); return ReadDetail(id); }

    private SupplierImportDetail ReadDetail(long id)
    {
        return _db.Read(c =>
        {
            // A list that is missing or has no stored original bytes raises NotFoundException; its
            // rows are returned in insertion order.
            Doc d = c.QuerySingleOrDefault<Doc>("SELECT * FROM supplier_price_lists WHERE id=@id AND original_bytes IS NOT NULL", new { id }) ?? throw new NotFoundException("Listino non trovato.");
            SupplierOffer[] offers = c.Query<Item>("SELECT * FROM supplier_price_items WHERE price_list_id=@id ORDER BY id", new { id }).Select(Offer).ToArray();
            return new SupplierImportDetail(Info(d), offers);
        });
    }

    public byte[] Original(long id, Principal p)
    {
        Manage(p);
        return _db.Read(c => c.QuerySingleOrDefault<byte[]>("SELECT original_bytes FROM supplier_price_lists WHERE id=@id", new { id }) ?? throw new NotFoundException("Originale non trovato."));
    }

    /// <summary>
    /// Ingest checks no principal itself, so Import adds the permission check and fixes the source
    /// to "manuale".
    /// </summary>
    public SupplierImportDetail Import(string fileName, byte[] bytes, Principal p, Actor actor) { Manage(p); return Ingest(fileName, bytes, "manuale", actor); }

    public SupplierImportDetail Ingest(string fileName, byte[] bytes, string source, Actor actor)
    {
        if (source is not ("manuale" or "email")) throw new ValidationException("Origine non valida.");
        // The upper limit is 10 * 1024 * 1024 = 10,485,760 bytes, an empty upload is rejected, and
        // the content must begin with the ASCII "%PDF-" header.
        if (bytes.Length is > 10 * 1024 * 1024 or 0 || !bytes.AsSpan().StartsWith("%PDF-"u8)) throw new ValidationException("Carica un PDF fino a 10 MB.");
        // The lowercase hex SHA-256 of the bytes identifies duplicates, so uploading the same file
        // twice returns the existing list instead of creating a second one.
        string hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // This early lookup avoids parsing a known file; the same lookup is repeated inside the
        // transaction in case another import stores the same hash in between.
        long? existing = _db.Read(c => c.ExecuteScalar<long?>("SELECT id FROM supplier_price_lists WHERE sha256=@hash", new { hash }));
        if (existing is long same) return ReadDetail(same);
        SupplierParsed parsed;
        // Any parser failure except OutOfMemoryException becomes an empty "unknown" result with a
        // warning, so the original is still stored, and the "unknown" profile later blocks
        // Publish.
        try { parsed = SupplierPdfParser.Parse(bytes); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { parsed = new SupplierParsed("unknown", "Da riconoscere", null, [], ["Lettura non completata: originale conservato, formato da verificare."]); }
        // Backslashes are turned into slashes so GetFileName also strips Windows-style folders,
        // for example "C:\docs\list.pdf" becomes "list.pdf"; control characters are dropped and
        // the name is cut to 180 characters.
        string name = new(Path.GetFileName(fileName.Replace('\\', '/')).Where(c => !char.IsControl(c)).Take(180).ToArray());
        if (name.Length == 0) name = "listino.pdf";
        string now = Iso.Now(_clock);
        long id = _db.InTransaction((c, t) =>
        {
            long? dup = c.ExecuteScalar<long?>("SELECT id FROM supplier_price_lists WHERE sha256=@hash", new { hash }, t);
            if (dup is long old) return old;
            // A new list starts with status 'elaborato'; revision is not set here, so it takes the
            // column's default.
            long key = c.ExecuteScalar<long>("INSERT INTO supplier_price_lists(file_name,sha256,received_at,source,status,items_count,created_at,supplier_name,source_date,profile,original_bytes,warnings_json) VALUES(@name,@hash,@now,@source,'elaborato',@count,@now,@supplier,@date,@profile,@bytes,@warnings);SELECT last_insert_rowid();", new { name, hash, now, source, count = parsed.Items.Count, supplier = parsed.Supplier, date = parsed.SourceDate, profile = parsed.Profile, bytes, warnings = Json.Serialize(parsed.Warnings) }, t);
            // Every parsed row is inserted with needs_review=1, so none of them can be published
            // until Review clears the flag.
            foreach (var item in parsed.Items)
                c.Execute("INSERT INTO supplier_price_items(price_list_id,description,brand,cost_cents,availability,needs_review,raw_line,source_page,vat_basis) VALUES(@key,@Description,@Brand,@CostCents,@Availability,1,@RawText,@Page,@VatBasis)", new { key, item.Description, item.Brand, item.CostCents, item.Availability, item.RawText, item.Page, item.VatBasis }, t);
            StoreHelpers.Audit(c, t, actor, now, "import", "supplier_price_list", key, null, new { hash, source, count = parsed.Items.Count });
            return key;
        });
        return ReadDetail(id);
    }

    public SupplierImportDetail Review(long id, SupplierReviewRequest request, Principal p, Actor actor)
    {
        Manage(p);
        // The row cap is checked before the transaction opens, so oversized requests never touch
        // the database.
        if (request.Items.Count > 3000) throw new ValidationException("Troppe righe.");
        _db.InTransaction((c, t) =>
        {
            Doc doc = c.QuerySingleOrDefault<Doc>("SELECT * FROM supplier_price_lists WHERE id=@id", new { id }, t) ?? throw new NotFoundException("Listino non trovato.");
            // The caller must send the revision it last read; any write since then has bumped it,
            // and the request fails instead of overwriting newer edits.
            if (doc.Revision != request.ExpectedRevision) throw new ConcurrencyException("Listino modificato. Ricaricare.", null);
            // A published list has to be withdrawn, which sets it back to 'verificato', before its
            // rows can change.
            if (doc.Status == "pubblicato") throw new ValidationException("Ritirare prima il listino attivo per modificarlo.");
            var ids = c.Query<long>("SELECT id FROM supplier_price_items WHERE price_list_id=@id", new { id }, t).ToHashSet();
            // The request must name exactly the document's rows, each once: with rows {1,2,3}, a
            // request [1,1,2] passes the count test but fails the distinct-id test.
            if (request.Items.Count != ids.Count || request.Items.Select(x => x.Id).Distinct().Count() != ids.Count || request.Items.Any(x => !ids.Contains(x.Id))) throw new ValidationException("Le righe non corrispondono al documento.");
            foreach (var dr in request.Items)
            {
                // Descriptions must be 6–400 characters and brands at most 60; cost may be zero,
                // but the public price must be positive, and both are capped at 100,000,000 cents.
                if (dr.Description.Length is < 6 or > 400 || dr.Brand.Length > 60 || dr.CostCents is < 0 or > 100_000_000 || dr.PublicPriceCents is <= 0 or > 100_000_000 || dr.VatBasis is not ("unknown" or "net" or "gross") || dr.Availability is not ("listed" or "incoming" or "unavailable")) throw new ValidationException("Riga non valida: verificare descrizione, prezzi, IVA e disponibilità.");
                // The public price is always marked VAT-included; needs_review is cleared only for
                // rows sent with Reviewed set, and the list id in the WHERE keeps the update
                // inside this document.
                c.Execute("UPDATE supplier_price_items SET description=@Description,brand=@Brand,cost_cents=@CostCents,vat_basis=@VatBasis,availability=@Availability,suggested_price_cents=@PublicPriceCents,public_vat_included=1,needs_review=@review,enabled=@Enabled WHERE id=@itemId AND price_list_id=@listId", new { dr.Description, dr.Brand, dr.CostCents, dr.VatBasis, dr.Availability, dr.PublicPriceCents, review = dr.Reviewed ? 0 : 1, dr.Enabled, itemId = dr.Id, listId = id }, t);
            }
            // The revision is bumped once per review, not per row.
            c.Execute("UPDATE supplier_price_lists SET revision=revision+1 WHERE id=@id", new { id }, t);
            StoreHelpers.Audit(c, t, actor, Iso.Now(_clock), "review", "supplier_price_list", id, null, new { revisionBefore = request.ExpectedRevision });
        });
        return ReadDetail(id);
    }

    public SupplierImportDetail Publish(long id, SupplierPublishRequest request, Principal p, Actor actor)
    {
        Manage(p);
        if (!request.Confirmed) throw new ValidationException("Confermare la revisione del listino.");
        // Today is the business date from the clock, and the source-date checks below compare
        // against it.
        DateOnly today = DateOnly.Parse(Iso.BusinessDate(_clock.UtcNow), CultureInfo.InvariantCulture);
        _db.InTransaction((c, t) =>
        {
            Doc doc = c.QuerySingleOrDefault<Doc>("SELECT * FROM supplier_price_lists WHERE id=@id AND original_bytes IS NOT NULL", new { id }, t) ?? throw new NotFoundException("Listino non trovato.");
            if (doc.Revision != request.ExpectedRevision) throw new ConcurrencyException("Listino modificato: ricaricare.", null);
            // Publishing is refused for an unrecognised profile, a source date that does not
            // parse, or a source date later than today.
            if (doc.Profile == "unknown" || !DateOnly.TryParse(doc.SourceDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly sourceDate) || sourceDate > today) throw new ValidationException("Fornitore o data non validi.");
            // With today as day D, a source date of D-4 needs explicit acknowledgement, while D-3
            // does not.
            if (sourceDate < today.AddDays(-3) && !request.AcknowledgeDatedDocument) throw new ValidationException("Listino datato: serve conferma esplicita. Sarà consultabile come storico, escluso dal sito.");
            var items = c.Query<Item>("SELECT * FROM supplier_price_items WHERE price_list_id=@id AND enabled=1", new { id }, t).ToList();
            // At least one row must be enabled, and every enabled row must be reviewed, have a
            // known VAT basis, not be unavailable, and carry a positive selling price.
            if (items.Count == 0 || items.Any(x => x.NeedsReview != 0 || x.VatBasis == "unknown" || x.Availability == "unavailable" || x.SuggestedPriceCents is not > 0)) throw new ValidationException("Completare prezzi di vendita IVA inclusa e base IVA acquisto, verificare le righe o escluderle.");
            Doc? current = c.QuerySingleOrDefault<Doc>("SELECT * FROM supplier_price_lists WHERE profile=@Profile AND status='pubblicato' AND original_bytes IS NOT NULL", doc, t);
            // Publishing the list that is already active returns without a revision change or
            // audit entry.
            if (current?.Id == id) return;
            // Source dates are compared as strings with an ordinal comparison; a list with an
            // earlier date, or the same date and a lower id, cannot replace the active one.
            if (current is not null && (string.CompareOrdinal(doc.SourceDate, current.SourceDate) < 0 || (doc.SourceDate == current.SourceDate && id < current.Id))) throw new ConcurrencyException("Il listino è precedente alla versione attiva.", null);
            // Every published list of the same profile is demoted to 'verificato' before this one
            // is promoted, so each profile keeps one active list; both updates bump the revision.
            c.Execute("UPDATE supplier_price_lists SET status='verificato',revision=revision+1 WHERE profile=@Profile AND status='pubblicato' AND original_bytes IS NOT NULL;UPDATE supplier_price_lists SET status='pubblicato',revision=revision+1 WHERE id=@Id", doc, t);
            StoreHelpers.Audit(c, t, actor, Iso.Now(_clock), "publish", "supplier_price_list", id, null, new { replaced = current?.Id, sourceDate = doc.SourceDate });
        });
        return ReadDetail(id);
    }

    public void Withdraw(long id, long revision, Principal p, Actor actor)
    {
        Manage(p);
        _db.InTransaction((c, t) =>
        {
            // The conditional update both checks the revision and finds the row; zero affected
            // rows means the id is missing or the revision is stale.
            if (c.Execute("UPDATE supplier_price_lists SET status='verificato',revision=revision+1 WHERE id=@id AND revision=@revision", new { id, revision }, t) != 1) throw new ConcurrencyException("Listino modificato.", null);
            StoreHelpers.Audit(c, t, actor, Iso.Now(_clock), "withdraw", "supplier_price_list", id, null, null);
        });
    }

    public IReadOnlyList<SupplierSellingOffer> Catalog(Principal p)
    {
        // Sellers and quote managers can read the catalogue without the import permissions.
        if (!p.Has(Permission.SalesCreate) && !p.Has(Permission.SiteQuotesEdit)) Manage(p);
        // The cutoff is three days before the business date, formatted as yyyy-MM-dd so it can be
        // compared with the stored source dates as a string.
        DateOnly cutoffDate = DateOnly.Parse(Iso.BusinessDate(_clock.UtcNow), CultureInfo.InvariantCulture).AddDays(-3);
        string cutoff = cutoffDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Only enabled, reviewed rows of published lists are returned; a row whose list has no
        // source date or one before the cutoff is marked as dated.
        return _db.Read(c => c.Query<SaleRow>("SELECT i.id,i.description,i.brand,i.suggested_price_cents,i.availability,l.supplier_name,l.source_date FROM supplier_price_items i JOIN supplier_price_lists l ON l.id=i.price_list_id WHERE l.status='pubblicato' AND i.enabled=1 AND i.needs_review=0 AND l.original_bytes IS NOT NULL ORDER BY l.supplier_name,i.description")
            .Select(x => new SupplierSellingOffer(x.Id, x.SupplierName, x.Description, x.Brand, x.SuggestedPriceCents, x.Availability, x.SourceDate, x.SourceDate == null || string.CompareOrdinal(x.SourceDate, cutoff) < 0, false)).ToArray());
    }

    private static SupplierImportInfo Info(Doc d) => new(d.Id, d.SupplierName, d.FileName, d.SourceDate, d.ReceivedAt, d.Status, d.Revision, d.ItemsCount, d.WarningsJson);
    /// <summary>
    /// The 0/1 integer columns become booleans here: needs_review 0 means reviewed, and enabled 1
    /// means enabled.
    /// </summary>
    private static SupplierOffer Offer(Item i) => new(i.Id, i.SourcePage, i.Description, i.Brand, i.CostCents, i.VatBasis, i.Availability, i.SuggestedPriceCents, i.NeedsReview == 0, i.Enabled == 1);
    /// <summary>
    /// These private classes are the row shapes that Dapper fills from the queries above.
    /// </summary>
    private sealed class Doc { public long Id { get; set; } public string SupplierName { get; set; } = ""; public string FileName { get; set; } = ""; public string? SourceDate { get; set; } public string ReceivedAt { get; set; } = ""; public string Status { get; set; } = ""; public long Revision { get; set; } public int ItemsCount { get; set; } public string WarningsJson { get; set; } = "[]"; public string Profile { get; set; } = ""; }
    private sealed class Item { public long Id { get; set; } public int SourcePage { get; set; } public string Description { get; set; } = ""; public string Brand { get; set; } = ""; public long? CostCents { get; set; } public string VatBasis { get; set; } = ""; public string Availability { get; set; } = ""; public long? SuggestedPriceCents { get; set; } public int NeedsReview { get; set; } public int Enabled { get; set; } }
    private sealed class SaleRow { public long Id { get; set; } public string SupplierName { get; set; } = ""; public string Description { get; set; } = ""; public string Brand { get; set; } = ""; public long? SuggestedPriceCents { get; set; } public string Availability { get; set; } = ""; public string? SourceDate { get; set; } }
}
