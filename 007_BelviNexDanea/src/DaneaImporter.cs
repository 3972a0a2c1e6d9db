/*
 * Reads a parsed Danea dataset into the local SQLite schema in two steps. Preview only counts what
 * the file holds, what earlier runs already brought in and which warnings apply. Import
 * fingerprints every source record and opens an import_runs row in its own transaction. It then
 * does all inserts inside one further transaction in a fixed order (VAT codes, categories and
 * price lists, customers, products, stock levels, documents, movements), so later steps can
 * resolve ids built by earlier ones. The import_items table links runs: a key recorded as
 * importato or esistente is normally skipped on replay, and its stored fingerprint is compared
 * with the incoming one. Sales and repairs fill a row-to-target map that movements later use to
 * link themselves to their document.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Danea;

/// <summary>
/// Importatore Danea: aliquote IVA, categorie, listini, anagrafiche, articoli,
/// giacenze, vendite, rapporti d'intervento e movimenti di magazzino.
/// </summary>
public sealed class DaneaImporter
{
    private readonly SqliteDatabase _db;
    private readonly IClock _clock;
    private readonly SecretBox _secrets;
    /// <summary>
    /// Written to import_runs.source and to the source column of every customer, product, sale,
    /// repair and movement created here.
    /// </summary>
    private const string Source = "danea-bef";
    public DaneaImporter(SqliteDatabase db, IClock clock, SecretBox secrets) { _db = db; _clock = clock; _secrets = secrets; }

    /// <summary>
    /// Builds the pre-import summary without writing anything: expected counts per Danea table and
    /// per document type, counts already present in import_items, and warnings carried from parsing
    /// plus those computed here.
    /// </summary>
    public ImportPreviewDto Preview(DaneaDataset data, string fileName)
    {
        // TDocRighe sums rows over all documents, including those of types Import will exclude;
        // TIva and Categorie appear only here, not in Import's expected counts.
        var expected = new Dictionary<string, int> { ["TIva"] = data.VatCodes.Count, ["Categorie"] = data.Categories.Count, ["TAnagrafica"] = data.Customers.Count, ["TArticoli"] = data.Products.Count, ["TArticoliMagazz"] = data.StockLevels.Count, ["TDocTestate"] = data.Documents.Count, ["TDocRighe"] = data.Documents.Sum(d => d.Rows.Count), ["TMovMagazz"] = data.Movements.Count };
        // Adds one key per document type next to the totals, holding the type code and its
        // readable label, e.g. a type with 12 documents gets its own entry of 12.
        foreach (var g in data.Documents.GroupBy(d => d.Type)) expected[$"TDocTestate.{g.Key} ({DaneaDocumentTypes.Label(g.Key)})"] = g.Count();
        // Counts are grouped by source type over every earlier run, so they describe the database
        // history rather than this file; rows left as escluso or errore are not counted.
        var existing = _db.Read(c => c.Query<(string SourceType, long n)>("SELECT source_type, COUNT(*) FROM import_items WHERE status IN ('importato','esistente') GROUP BY source_type").ToDictionary(x => x.SourceType, x => (int)x.n));
        var warnings = new List<string>(data.Warnings);
        // A type is excluded when it belongs to none of the sale, repair or credit sets; Distinct
        // makes each excluded type appear once in the warning.
        var excludedTypes = data.Documents.Select(d => d.Type).Distinct().Where(t => !DaneaDocumentTypes.SaleTypes.Contains(t) && !DaneaDocumentTypes.RepairTypes.Contains(t) && !DaneaDocumentTypes.CreditTypes.Contains(t)).ToList();
        if (excludedTypes.Count > 0) warnings.Add("Documenti non importati perché non sono vendite né riparazioni: " + string.Join(", ", excludedTypes.Select(DaneaDocumentTypes.Label)) + ". Restano nel report.");
        // The pattern 'is not > 0' is true for a null price as well as for zero or negative ones,
        // so a product with no Listino 1 price counts here; the same test makes Import create such
        // a product inactive.
        int productsWithoutPrice = data.Products.Count(p => DaneaImporter.Cents(p.GrossPrice1) is not > 0);
        if (productsWithoutPrice > 0) warnings.Add($"{productsWithoutPrice} articoli senza prezzo positivo nel Listino 1: i nuovi articoli saranno importati disattivati, da verificare prima della vendita.");
        // Stock is loaded minus unloaded, e.g. 5 loaded and 8 unloaded gives -3, which counts as
        // negative.
        int negativeStock = data.StockLevels.Count(s => s.Loaded - s.Unloaded < 0);
        if (negativeStock > 0) warnings.Add($"{negativeStock} articoli hanno giacenza negativa in Danea: verranno importati così come sono e segnalati per l'inventario.");
        return new ImportPreviewDto(Source, fileName, expected, existing, warnings, data.SourceDescription);
    }

    /// <summary>
    /// Validates the target site, fingerprints the source, opens a run record, then imports
    /// everything in one transaction and returns the report that is also stored on the run. Any
    /// failure inside that transaction rolls back all data writes; only the run row, created
    /// earlier, keeps the error.
    /// </summary>
    public ImportReport Import(DaneaDataset data, string fileName, string sha256, ImportOptions options, Actor actor)
    {
        // Checked before fingerprinting or any write, so an invalid site leaves no run row behind.
        if (!SiteCodes.IsValid(options.SiteCode)) throw new ValidationException("Sede di destinazione non valida.");
        var started = _clock.UtcNow;
        var now = Iso.Format(started);
        // Serves as the cut-off for documents and movements and as the fallback year; without an
        // explicit option it is today's date from the injected clock.
        var referenceDate = options.ReferenceDate ?? Iso.Today(_clock);
        var imported = new Dictionary<string, int>();
        var existing = new Dictionary<string, int>();
        var excluded = new Dictionary<string, int>();
        var errors = new List<string>();
        var notes = new List<string>();
        // Unlike Preview, only the tables that Import counts against are listed; VAT codes and
        // categories have no expected count in the report.
        var expectedCounts = new Dictionary<string, int> { ["TAnagrafica"] = data.Customers.Count, ["TArticoli"] = data.Products.Count, ["TArticoliMagazz"] = data.StockLevels.Count, ["TDocTestate"] = data.Documents.Count, ["TDocRighe"] = data.Documents.Sum(d => d.Rows.Count), ["TMovMagazz"] = data.Movements.Count };
        var reconciliation = new Dictionary<string, object> { ["sourceProductsWithoutSalePrice"] = data.Products.Count(p => DaneaImporter.Cents(p.GrossPrice1) is not > 0) };
        // Counts only products created in this run without a positive Listino 1 price, not
        // products skipped as already known or matched by code.
        int disabledWithoutPrice = 0;
        // Record-level fingerprints make changed sources explicit on replay.
        var sourceHashes = new Dictionary<(string Type, string Key), string>();
        // Hashes the JSON form of each record with SHA-256 under its (type, key). A second record
        // with the same pair throws before the run row exists, so a file with duplicate
        // identifiers imports nothing and leaves no run. Document rows are not fingerprinted, so
        // their audit rows get a null hash.
        void fingerprint<T>(string type, string key, T value) { if (!sourceHashes.TryAdd((type, key), Tokens.Sha256Hex(Json.Serialize(value)))) throw new ValidationException($"Identificativo duplicato nella sorgente: {type} / {key}. Nessun dato importato."); }
        foreach (var p in data.Products) fingerprint("TArticoli", p.SourceKey, p);
        foreach (var x in data.Customers) fingerprint("TAnagrafica", x.SourceKey, x);
        foreach (var d in data.Documents) fingerprint("TDocTestate", d.SourceKey, d);
        // Stock levels have no key of their own, so the product key and warehouse are joined by a
        // pipe, e.g. product P1 in warehouse 2 gives P1|2.
        foreach (var s in data.StockLevels) fingerprint("TArticoliMagazz", s.ProductSourceKey + "|" + s.Warehouse, s);
        foreach (var m in data.Movements) fingerprint("TMovMagazz", m.SourceKey, m);
        // Filled by Known during the transaction: changedSources holds keys whose stored hash
        // differs, and unknownSources holds keys imported before hashes were stored.
        var changedSources = new HashSet<(string, string)>(); var unknownSources = new HashSet<(string, string)>();
        // The run row is committed in its own transaction first. Its id is then available to every
        // audit row, and the row survives a rollback of the main transaction, where the catch
        // block marks it errore.
        var runId = _db.InTransaction<long>((c, t) => c.ExecuteScalar<long>("INSERT INTO import_runs(source, file_name, sha256, reference_date, started_at, status, operator_id) VALUES (@Source, @fileName, @sha256, @referenceDate, @now, 'in_corso', @op); SELECT last_insert_rowid();", new { Source, fileName, sha256, referenceDate, now, op = actor.OperatorId }, t), false);

        try
        {
            _db.InTransaction((c, t) =>
            {
                // Writes or refreshes the audit row and bumps the matching counter. On a key
                // conflict the row is updated only when its earlier status was escluso or errore,
                // so an item once imported or matched keeps its first target, while the in-memory
                // counter is bumped regardless. Statuses other than importato and esistente all go
                // to the excluded bucket.
                void record(string type, string key, string? table, long? targetId, string status, string? message = null)
                {
                    c.Execute("INSERT INTO import_items(run_id, source_type, source_key, target_table, target_id, status, message, source_hash) VALUES (@runId, @type, @key, @table, @targetId, @status, @message, @fingerprint) ON CONFLICT(source_type,source_key) DO UPDATE SET run_id=excluded.run_id,target_table=excluded.target_table,target_id=excluded.target_id,status=excluded.status,message=excluded.message,source_hash=excluded.source_hash WHERE import_items.status IN ('escluso','errore')", new { runId, type, key, table, targetId, status, message, fingerprint = sourceHashes.GetValueOrDefault((type, key)) }, t);
                    var bucket = status == "importato" ? imported : status == "esistente" ? existing : excluded;
                    bucket[type] = bucket.GetValueOrDefault(type) + 1;
                }

                // Keeping a local in-memory map avoids a JOIN against the growing audit table in
                // every large replay while preserving the persisted per-object audit.
                var known = c.Query<(string SourceType, string SourceKey, long? TargetId)>("SELECT source_type, source_key, target_id FROM import_items WHERE status IN ('importato','esistente')", transaction: t).ToDictionary(x => (x.SourceType, x.SourceKey), x => x.TargetId);
                // The previous fingerprint is captured before this replay overwrites
                // its audit row, so a reimported source can be compared with its archive.
                var previousHashes = c.Query<(string SourceType, string SourceKey, string? SourceHash)>("SELECT source_type,source_key,source_hash FROM import_items WHERE status IN ('importato','esistente')", transaction: t).ToDictionary(x => (x.SourceType, x.SourceKey), x => x.SourceHash);
                // Reports whether a key was imported or matched in any run and returns its stored
                // target id, which may be null. For known keys with an incoming fingerprint it
                // classifies the stored one: a null hash adds the key to unknownSources, a
                // different hash adds one note per key. Local data is not touched; callers decide
                // to skip.
                bool Known(string type, string key, out long? targetId)
                {
                    bool isKnown = known.TryGetValue((type, key), out targetId);
                    if (isKnown && sourceHashes.TryGetValue((type, key), out var incomingHash))
                    {
                        var previous = previousHashes.GetValueOrDefault((type, key));
                        if (previous is null) { unknownSources.Add((type, key)); return isKnown; }
                        // One compact note per changed source is enough for inventory.
                        else if (previous != incomingHash && changedSources.Add((type, key))) notes.Add($"Sorgente modificata: {type} / {key}. Dati locali conservati; verificare il documento o l'articolo prima di riconciliare. L'eventuale sovrascrittura giacenze segue solo l'opzione esplicita.");
                    }
                    return isKnown;
                }

                // Historical VAT codes and their descriptions must remain readable on
                // archived receipts/invoices even if the current menu file is different.
                foreach (var v in data.VatCodes) c.Execute("INSERT OR IGNORE INTO vat_codes(code, rate, kind, description, ecr_department, active) VALUES (@Code, @Rate, @Kind, @Description, @EcrDepartment, 1)", new { v.Code, v.Rate, Kind = v.Kind.ToLowerInvariant(), v.Description, v.EcrDepartment }, t);
                // Keys are the lowercased name with the parent id and compare ignoring case, so
                // Cavi and CAVI under the same parent resolve to one id.
                var categoryIds = new Dictionary<(string Name, long? Parent), long>(new TupleComparer());
                // The first element of each pair is found or created as a root; the second, when
                // present, as a child of that root. A repeated pair hits the cache and writes
                // nothing.
                foreach (var (name, parent) in data.Categories) { var root = EnsureCategory(c, t, name, null, categoryIds); if (parent is not null) EnsureCategory(c, t, parent, root, categoryIds); }
                // Existing price lists keep their ids; only codes not yet in the table are
                // inserted, and code 1 is flagged as the default list.
                var priceListIds = c.Query<(string Code, long Id)>("SELECT code, id FROM price_lists", transaction: t).ToDictionary(x => x.Code, x => x.Id);
                foreach (var (code, name, visible) in data.PriceLists)
                    if (!priceListIds.ContainsKey(code))
                        priceListIds[code] = c.ExecuteScalar<long>("INSERT INTO price_lists(code, name, is_default, visible) VALUES (@code, @name, @def, @visible); SELECT last_insert_rowid();", new { code, name, def = code == "1" ? 1 : 0, visible = visible ? 1 : 0 }, t);

                // Customers and suppliers come first because opening balances and sales reference them.
                var customerIds = new Dictionary<string, long>();
                // Each new customer is inserted and audited; a known one only contributes its
                // stored id and an existing count, with no audit write.
                foreach (var cst in data.Customers)
                {
                    // Breaking out leaves customerIds empty here, but the loop after this one
                    // still loads ids from earlier runs, so documents can still find their
                    // customers.
                    if (!options.ImportCustomers) break;
                    if (Known("TAnagrafica", cst.SourceKey, out var knownId)) { if (knownId is not null) customerIds[cst.SourceKey] = knownId.Value; Bump(existing, "TAnagrafica"); continue; }
                    // Any VAT number makes the kind azienda, otherwise privato; a country other
                    // than IT then overrides both to estero. A blank country or Italia becomes IT
                    // and any other text is stored unchanged, e.g. Francia with a VAT number gives
                    // estero.
                    var kind = !string.IsNullOrWhiteSpace(cst.VatNumber) ? "azienda" : "privato";
                    var country = string.IsNullOrWhiteSpace(cst.Country) || cst.Country == "Italia" ? "IT" : cst.Country;
                    if (country != "IT") kind = "estero";
                    // company_name is filled only for azienda, so foreign and private customers
                    // keep it null; Mobile is stored as phone2.
                    long customerId = c.ExecuteScalar<long>("INSERT INTO customers(legacy_code, kind, name, company_name, tax_code, vat_number, pec, phone, phone2, email, address, zip, city, province, country, notes, is_supplier, active, source, source_key, created_at, updated_at)\n                        VALUES (@Code, @kind, @Name, @company, @TaxCode, @VatNumber, @Pec, @Phone, @Mobile, @Email, @Address, @Zip, @City, @Province, @country, @Notes, @supplier, 1, @Source, @SourceKey, @now, @now); SELECT last_insert_rowid();", new { cst.Code, kind, cst.Name, company = kind == "azienda" ? cst.Name : null, cst.TaxCode, cst.VatNumber, cst.Pec, cst.Phone, cst.Mobile, cst.Email, cst.Address, cst.Zip, cst.City, cst.Province, country, cst.Notes, supplier = cst.IsSupplier ? 1 : 0, Source, cst.SourceKey, now }, t);
                    customerIds[cst.SourceKey] = customerId; record("TAnagrafica", cst.SourceKey, "customers", customerId, "importato");
                }
                // Adds every customer imported in earlier runs, even those missing from this file;
                // TryAdd keeps ids already set in the loop.
                foreach (var sourceKey in known.Keys.Where(k => k.SourceType == "TAnagrafica")) { var targetId = known[sourceKey]; if (targetId is not null) customerIds.TryAdd(sourceKey.SourceKey, targetId.Value); }

                // Products are indexed by the inventory source identifier.
                var productIds = new Dictionary<string, long>();
                foreach (var p in data.Products)
                {
                    // As with customers, the known-id loop after this one still fills productIds
                    // when product import is off.
                    if (!options.ImportProducts) break;
                    if (Known("TArticoli", p.SourceKey, out var knownId)) { if (knownId is not null) productIds[p.SourceKey] = knownId.Value; Bump(existing, "TArticoli"); continue; }
                    // A product whose code already exists locally, compared without case, is
                    // mapped to that row and recorded as esistente; its data and prices are not
                    // overwritten.
                    var byCode = c.ExecuteScalar<long?>("SELECT id FROM products WHERE code = @code COLLATE NOCASE", new { code = p.Code }, t);
                    if (byCode is not null) { productIds[p.SourceKey] = byCode.Value; record("TArticoli", p.SourceKey, "products", byCode, "esistente", $"Articolo con codice {p.Code} già presente: non sovrascritto"); continue; }

                    // Looks up the lowercased name with a null parent, matching how EnsureCategory
                    // cached roots; a category not in the dataset's list leaves the id null.
                    long? categoryId = p.Category is not null && categoryIds.TryGetValue((p.Category.ToLowerInvariant(), null), out var c0) ? c0 : null;
                    // The subcategory is searched only under the resolved category, so a
                    // subcategory whose category was not found is dropped.
                    long? subcategoryId = p.Subcategory is not null && categoryId.HasValue && categoryIds.TryGetValue((p.Subcategory.ToLowerInvariant(), categoryId), out var c1) ? c1 : null;
                    // Active only if Listino 1 rounds to at least one cent, e.g. 0.004 gives 0
                    // cents and an inactive product.
                    bool activeRecord = DaneaImporter.Cents(p.GrossPrice1) is > 0;
                    if (!activeRecord) disabledWithoutPrice++;
                    // VAT code NS74 gives the product kind ricarica; every other code gives
                    // vendita.
                    string kind = p.VatCode == "NS74" ? "ricarica" : "vendita";
                    // An inactive product gets a stored price of 0. The VAT code is kept only if
                    // vat_codes holds it, which by now includes codes inserted from this file, and
                    // an empty description falls back to the code. Serial tracking is off for
                    // every imported product.
                    long productId = c.ExecuteScalar<long>("INSERT INTO products(code, barcode, description, kind, category_id, subcategory_id, brand, unit, vat_code, cost_cents, net_price_cents, price_cents, supplier_code, serial_tracked, manage_stock, reorder_level, notes, active, source, source_key, created_at, updated_at)\n                        VALUES (@Code, @Barcode, @Description, @kind, @catId, @subId, @Brand, @Unit, @vat, @cost, @net, @gross, @SupplierCode, 0, @manage, @min, @Notes, @active, @Source, @SourceKey, @now, @now); SELECT last_insert_rowid();", new { p.Code, p.Barcode, Description = string.IsNullOrWhiteSpace(p.Description) ? p.Code : p.Description, kind, catId = categoryId, subId = subcategoryId, p.Brand, p.Unit, vat = DaneaImporter.VatOrNull(c, t, p.VatCode), cost = DaneaImporter.Cents(p.Cost), net = DaneaImporter.Cents(p.NetPrice1), gross = activeRecord ? DaneaImporter.Cents(p.GrossPrice1)!.Value : 0, active = activeRecord ? 1 : 0, p.SupplierCode, manage = p.ManageStock ? 1 : 0, min = p.MinStock, p.Notes, Source, p.SourceKey, now }, t);
                    productIds[p.SourceKey] = productId;
                    // Per-list prices go only to lists whose code equals the list number as text;
                    // other lists are skipped, and an existing product/list pair is left as is.
                    foreach (var (listNo, prices) in p.PriceLists)
                        if (priceListIds.TryGetValue(listNo.ToString(), out var listId))
                            c.Execute("INSERT OR IGNORE INTO product_prices(product_id, price_list_id, net_cents, gross_cents) VALUES (@id, @listId, @net, @gross)", new { id = productId, listId, net = DaneaImporter.Cents(prices.NetPrice), gross = DaneaImporter.Cents(prices.GrossPrice) }, t);
                    record("TArticoli", p.SourceKey, "products", productId, "importato", activeRecord ? null : "Disattivato: Listino 1 senza prezzo positivo; revisione amministrativa necessaria.");
                }
                // Preserve imported product ids on ordinary replays without replacing local records above.
                foreach (var sourceKey in known.Keys.Where(k => k.SourceType == "TArticoli")) { var targetId = known[sourceKey]; if (targetId is not null) productIds.TryAdd(sourceKey.SourceKey, targetId.Value); }
                reconciliation["newProductsDisabledWithoutSalePrice"] = disabledWithoutPrice;
                if (disabledWithoutPrice > 0) notes.Add($"{disabledWithoutPrice} nuovi articoli disattivati perché privi di un prezzo positivo nel Listino 1. Prezzi locali esistenti conservati.");

                // One levels row exists for every product location; movements create the actual audit trail below.
                int negativeStockSource = 0;
                // Each row either fails because its product has no id, is skipped as known, or is
                // upserted into the level of the destination site.
                foreach (var sl in data.StockLevels)
                {
                    if (!options.ImportStock) break;
                    var stockKey = sl.ProductSourceKey + "|" + sl.Warehouse;
                    // Checked before Known, so the row becomes errore, which record may overwrite
                    // in a later run once the product is imported.
                    if (!productIds.TryGetValue(sl.ProductSourceKey, out var productId)) { record("TArticoliMagazz", stockKey, null, null, "errore", "articolo non importato"); continue; }
                    // Known rows are applied again only with OverwriteStockLevels, in which case
                    // the upsert replaces the quantity.
                    if (Known("TArticoliMagazz", stockKey, out _) && !options.OverwriteStockLevels) { Bump(existing, "TArticoliMagazz"); continue; }
                    // Loaded minus unloaded, stored as a double, e.g. 10 loaded and 4 unloaded
                    // gives 6.
                    var quantity = (double)(sl.Loaded - sl.Unloaded);
                    if (quantity < 0) negativeStockSource++;
                    // Every warehouse of a product writes to the same (product, site) row, since
                    // the site comes from options. On conflict the quantity is replaced only when
                    // overwriting, and location and minimum only fill values that are null. A
                    // minimum of 0 or none is stored as null.
                    c.Execute("INSERT INTO stock_levels(product_id, site_code, quantity, reserved, location, min_quantity, updated_at) VALUES (@productId, @site, @quantity, @reserved, @location, @min, @now)\n                        ON CONFLICT(product_id, site_code) DO UPDATE SET quantity = CASE WHEN @overwrite = 1 THEN excluded.quantity ELSE stock_levels.quantity END, location = COALESCE(stock_levels.location, excluded.location), min_quantity = COALESCE(stock_levels.min_quantity, excluded.min_quantity), updated_at = excluded.updated_at",
                        new { productId, site = options.SiteCode, quantity, reserved = (double)sl.Reserved, location = sl.Location, min = sl.MinStock is null || sl.MinStock == 0m ? (double?)null : (double)sl.MinStock.Value, now, overwrite = options.OverwriteStockLevels ? 1 : 0 }, t);
                    record("TArticoliMagazz", stockKey, "stock_levels", productId, "importato");
                }
                reconciliation["negativeStockProducts"] = negativeStockSource;

                // Imported documents are attributed to the first active administrator.
                long? adminId = c.ExecuteScalar<long?>("SELECT id FROM operators WHERE role = 'amministratore' AND active = 1 ORDER BY id LIMIT 1", transaction: t);
                // Maps each document row to the sale or repair it produced, so stock
                // movements can reference it.
                var lineTargets = new Dictionary<string, (string Kind, long Id)>();
                // Sale totals are tracked twice for reconciliation: once as the decimal sum of
                // source totals, once as the sum of each document rounded to cents.
                decimal importedSalesTotal = 0; long saleCentsFromImportedRows = 0; int unlockSecretCount = 0;
                // Sorted by date, then by key; dates compare as strings, which orders yyyy-MM-dd
                // values chronologically.
                foreach (var d in data.Documents.OrderBy(d => d.Date).ThenBy(d => d.SourceKey))
                {
                    if (!options.ImportDocuments) break;
                    // Later-dated documents are recorded escluso before the known check. Because
                    // record may update escluso rows, a later run imports the document once the
                    // reference date reaches it.
                    if (string.CompareOrdinal(d.Date, referenceDate) > 0) { record("TDocTestate", d.SourceKey, null, null, "escluso", $"data {d.Date} successiva alla data di riferimento {referenceDate}"); continue; }
                    // A known document counts itself and each of its rows as existing, with no
                    // audit write for either.
                    if (Known("TDocTestate", d.SourceKey, out _))
                    {
                        Bump(existing, "TDocTestate");
                        foreach (var row in d.Rows) Bump(existing, "TDocRighe");
                        continue;
                    }
                    // The year is the first four characters of the date when they parse as a
                    // number; a shorter or non-numeric date falls back to the reference date's
                    // year.
                    int year = int.TryParse(d.Date.AsSpan(0, Math.Min(4, d.Date.Length)), out var y) ? y : Iso.YearOf(referenceDate);
                    // Uses the print timestamp when it parses, else noon of the document date in
                    // Rome time.
                    var historicalAt = DaneaImporter.ToUtc(d.Date, d.PrintedAt);
                    // A customer key that cannot be resolved leaves the sale or repair without a
                    // customer.
                    long? customerId = d.CustomerSourceKey is not null && customerIds.TryGetValue(d.CustomerSourceKey, out var cid) ? cid : null;
                    if (DaneaDocumentTypes.SaleTypes.Contains(d.Type))
                    {
                        importedSalesTotal += d.GrossTotal;
                        // Type B becomes vendita_banco, R ricevuta, and any other sale type
                        // fattura; the numbering scope depends on that type, the site and the
                        // year.
                        var saleDocumentType = d.Type == "B" ? "vendita_banco" : d.Type == "R" ? "ricevuta" : "fattura";
                        var numbering = Numbering.SaleScope(saleDocumentType, options.SiteCode, year);
                        // The Danea number is kept as the sale number, and the rows map to
                        // ("sale", saleId).
                        long saleId = InsertSale(c, t, d, numbering, options.SiteCode, adminId, customerId, saleDocumentType, null, historicalAt, productIds, lineTargets, "sale");
                        saleCentsFromImportedRows += DaneaImporter.Cents(d.GrossTotal) ?? 0;
                        record("TDocTestate", d.SourceKey, "sales", saleId, "importato");
                    }
                    else if (DaneaDocumentTypes.RepairTypes.Contains(d.Type))
                    {
                        // Interno al nostro esercizio; il contatore proviene dalle sole riparazioni interne.
                        var numbering = Numbering.RepairScope(options.SiteCode, year);
                        // Never label a document as complete ("bene finito") merely
                        // because it lacks line items. Such documents often contain the
                        // client request in TDocTestate.NOTE instead.
                        var issue = string.Join("\n", d.Rows.Select(r => r.Description.Trim()).Where(x => x.Length > 0));
                        // Rows with blank descriptions add nothing, so a report without any gets a
                        // placeholder issue instead of an empty one.
                        if (issue.Length == 0) issue = "(descrizione assente nel rapporto Danea)";
                        var repairNotes = new List<string>();
                        // Extra fields, payment and notes are collected one per line into the
                        // repair notes, which stay null when none are present.
                        if (d.Extra3 is not null) repairNotes.Add($"Consegna prevista (Danea): {d.Extra3}");
                        if (d.Extra4 is not null) repairNotes.Add($"Campo 4 (Danea): {d.Extra4}");
                        if (d.Payment is not null) repairNotes.Add($"Pagamento (Danea): {d.Payment}");
                        if (d.Notes is not null) repairNotes.Add(d.Notes);
                        // A zero amount means an unpaid/to-settle job: its rows still map to the
                        // repair so their stock movements are retained.
                        long? totalCents = DaneaImporter.Cents(d.GrossTotal);
                        // Estimate and total both take the source total only when it is positive,
                        // otherwise null. The deposit is 0, the status is storico, and created and
                        // updated share the historical timestamp.
                        long repairId = c.ExecuteScalar<long>("INSERT INTO repairs(number, numbering, site_code, customer_id, status, brand, issue, notes, internal_notes, estimate_cents, deposit_cents, total_cents, operator_id, created_at, updated_at, source, source_key)\n                            VALUES (@number, @numbering, @site, @customerId, 'storico', @brand, @issue, @notes, @internal, @total, 0, @total, @op, @created, @created, @Source, @SourceKey); SELECT last_insert_rowid();", new { number = d.Number, numbering, site = options.SiteCode, customerId, brand = d.Extra2, issue, notes = repairNotes.Count == 0 ? null : string.Join("\n", repairNotes), @internal = d.InternalNotes, total = totalCents is > 0 ? totalCents : null, op = adminId, created = historicalAt, Source, d.SourceKey }, t);
                        // Danea's historical status was not exported, so every imported row gets the same neutral event.
                        c.Execute("INSERT INTO repair_events(repair_id, at, operator_id, kind, from_status, to_status, note) VALUES (@repairId, @created, @op, 'importato', NULL, 'storico', @note)", new { repairId, created = historicalAt, op = adminId, note = $"Rapporto d'intervento Danea n. {d.Number}/{year}: stato non presente nell'origine" }, t);
                        // Extra1 is trimmed, wrapped in JSON with its origin and encrypted. Only
                        // cipher text, nonce and key id are stored, and INSERT OR REPLACE keeps
                        // one row per repair.
                        if (!string.IsNullOrWhiteSpace(d.Extra1))
                        {
                            var (cipher, nonce) = _secrets.Encrypt(Json.Serialize(new { code = d.Extra1.Trim(), source = "Danea Extra1" }));
                            c.Execute("INSERT OR REPLACE INTO repair_secrets(repair_id, cipher_text, nonce, key_id, created_at) VALUES (@repairId, @cipher, @nonce, @keyId, @created)", new { repairId, cipher, nonce, keyId = _secrets.KeyId, created = historicalAt }, t);
                            unlockSecretCount++;
                        }
                        // A positive total creates an internal registration sale that carries the
                        // rows and the payment. Its key has an :incasso suffix so it differs from
                        // the repair's key, and its lines map to the repair id because lineKind is
                        // repair. The sale id is then written back on the repair.
                        if (totalCents is > 0)
                        {
                            long saleId = InsertSale(c, t, d, Numbering.SaleScope("registrazione_interna", options.SiteCode, year), options.SiteCode, adminId, customerId, "registrazione_interna", repairId, historicalAt, productIds, lineTargets, "repair", $"Incasso rapporto d'intervento {d.Number}/{year} (Danea)", d.SourceKey + ":incasso");
                            c.Execute("UPDATE repairs SET sale_id = @saleId WHERE id = @repairId", new { saleId, repairId }, t);
                        }
                        else foreach (var r in d.Rows) lineTargets[r.SourceKey] = ("repair", repairId);
                        // With a zero or missing total no sale exists, and the rows were mapped
                        // straight to the repair so their movements still link to it.
                        record("TDocTestate", d.SourceKey, "repairs", repairId, "importato");
                    }
                    else { record("TDocTestate", d.SourceKey, null, null, "escluso", $"documento Danea di tipo {d.Type} ({DaneaDocumentTypes.Label(d.Type)}): non è una vendita né una riparazione"); foreach (var r in d.Rows) record("TDocRighe", r.SourceKey, null, null, "escluso", "riga di documento escluso"); continue; }
                    // Rows inherit the outcome of their Danea document.
                    foreach (var r in d.Rows) record("TDocRighe", r.SourceKey, lineTargets.TryGetValue(r.SourceKey, out var t0) && (t0.Kind == "sale" || t0.Kind == "repair") ? "sale_lines" : null, null, "importato");
                }
                // The source total is the decimal sum rounded once, while the imported total adds
                // each document's rounded cents, so they can differ: two documents of 0.005 give 1
                // cent against 2.
                reconciliation["salesTotalCentsSource"] = DaneaImporter.Cents(importedSalesTotal) ?? 0; reconciliation["salesTotalCentsImported"] = saleCentsFromImportedRows; reconciliation["repairsWithUnlockCode"] = unlockSecretCount;

                // Retail movements are retained for every storage location and source row.
                foreach (var m in data.Movements)
                {
                    // Known movements are skipped before the date and product checks.
                    if (!options.ImportMovements) break;
                    if (Known("TMovMagazz", m.SourceKey, out _)) { Bump(existing, "TMovMagazz"); continue; }
                    if (string.CompareOrdinal(m.Date, referenceDate) > 0) { record("TMovMagazz", m.SourceKey, null, null, "escluso", "successivo alla data di riferimento"); continue; }
                    // A movement whose product has no id becomes errore and can be retried by a
                    // later run.
                    if (!productIds.TryGetValue(m.ProductSourceKey, out var productId)) { record("TMovMagazz", m.SourceKey, null, null, "errore", "articolo non importato"); continue; }
                    // A positive delta adds stock, e.g. 0 loaded and 2 unloaded gives -2.
                    double delta = (double)(m.Loaded - m.Unloaded);
                    string movementType; string? refType = null; long? refId = null;
                    // A movement whose row produced a sale line links to that sale as vendita. One
                    // mapped to a repair, through an internal registration or directly, becomes
                    // consumo_riparazione and references the repair id.
                    if (m.RowSourceKey is not null && lineTargets.TryGetValue(m.RowSourceKey, out var refInfo)) { movementType = refInfo.Kind == "sale" ? "vendita" : "consumo_riparazione"; refType = refInfo.Kind == "sale" ? "sale" : "repair"; refId = refInfo.Id; }
                    else movementType = delta >= 0 ? "carico" : "scarico"; // carico/scarico manuale retail
                    // Cost stays null when the net price is missing or rounds to zero, since both
                    // make the 'is not 0' test pick null. Movements get noon of their date in Rome
                    // time because no timestamp is passed.
                    long movementId = c.ExecuteScalar<long>("INSERT INTO stock_movements(product_id, site_code, movement_type, quantity_delta, unit_cost_cents, reason, ref_type, ref_id, source, source_key, created_at) VALUES (@productId, @site, @type, @delta, @cost, @reason, @refType, @refId, @Source, @SourceKey, @created); SELECT last_insert_rowid();", new { productId, site = options.SiteCode, type = movementType, delta, cost = DaneaImporter.Cents(m.NetPrice) is not 0 ? DaneaImporter.Cents(m.NetPrice) : null, reason = m.Notes ?? "Movimento storico Danea", refType, refId, Source, m.SourceKey, created = DaneaImporter.ToUtc(m.Date, null) }, t);
                    record("TMovMagazz", m.SourceKey, "stock_movements", movementId, "importato");
                }

                // Align counters with the highest imported numbers per scope and year.
                foreach (var c0 in c.Query<(string Scope, long Yy, long Max)>("SELECT numbering, CAST(substr(numbering, -4) AS INTEGER), MAX(number) FROM sales GROUP BY numbering UNION ALL SELECT numbering, CAST(substr(numbering, -4) AS INTEGER), MAX(number) FROM repairs GROUP BY numbering", transaction: t).ToList()) c.Execute("INSERT INTO counters(scope, year, last_value) VALUES (@scope, @year, @value) ON CONFLICT(scope, year) DO UPDATE SET last_value = MAX(counters.last_value, excluded.last_value)", new { scope = c0.Scope, year = (int)c0.Yy, value = c0.Max }, t);
                // Both sets were filled by Known calls during this transaction, so they only cover
                // records present in this file.
                reconciliation["changedSourceRecords"] = changedSources.Count; reconciliation["priorRecordsWithoutFingerprint"] = unknownSources.Count;
                if (unknownSources.Count > 0) notes.Add($"{unknownSources.Count} record già importati prima dell'introduzione delle impronte: identità riconosciuta, confronto contenuto non verificabile. Dati locali conservati.");
                // These are whole-table totals after the import, not rows added by this run.
                reconciliation["rows"] = new Dictionary<string, long> { ["customers"] = DaneaImporter.CountRows(c, t, "customers"), ["products"] = DaneaImporter.CountRows(c, t, "products"), ["sales"] = DaneaImporter.CountRows(c, t, "sales"), ["sale_lines"] = DaneaImporter.CountRows(c, t, "sale_lines"), ["repairs"] = DaneaImporter.CountRows(c, t, "repairs"), ["stock_movements"] = DaneaImporter.CountRows(c, t, "stock_movements"), ["repair_secrets"] = DaneaImporter.CountRows(c, t, "repair_secrets") };
                // Counts levels at the destination site whose quantity differs by more than 0.0001
                // from the sum of that product's movements there. A level without movements is
                // compared with 0, e.g. a level of 3 with no movements counts once.
                reconciliation["stockLevelsNotMatchingMovements"] = c.ExecuteScalar<long>(@"SELECT COUNT(*) FROM stock_levels s LEFT JOIN (SELECT product_id, site_code, SUM(quantity_delta) d FROM stock_movements GROUP BY product_id, site_code) m ON m.product_id = s.product_id AND m.site_code = s.site_code WHERE s.site_code = @site AND ABS(COALESCE(m.d, 0) - s.quantity) > 0.0001", new { site = options.SiteCode }, t);
                if (negativeStockSource > 0) notes.Add($"{negativeStockSource} articoli con giacenza negativa in Danea importati così come sono: rettificare con un inventario.");
                notes.Add("I rapporti d'intervento Danea non hanno uno stato: importati come «storico»; quelli con importo generano una registrazione interna di incasso collegata.");
                // The reference date setting is filled only while it is null or holds an empty
                // JSON string, so a stored value is never replaced by a later run.
                c.Execute("UPDATE settings SET value_json = @v, updated_at = @now WHERE key = 'import.reference_date' AND (value_json = '\"\"' OR value_json IS NULL)", new { v = Json.Serialize(referenceDate), now }, t);
            });
        }
        catch (Exception ex) { errors.Add(ex.Message); _db.Read(c => c.Execute("UPDATE import_runs SET finished_at = @now, status = 'errore', summary_json = @summary WHERE id = @runId", new { now = Iso.Now(_clock), summary = Json.Serialize(new { error = ex.Message }), runId })); throw; }

        // The report is built only after a successful commit; errors is filled only in the catch
        // block, which rethrows, so a returned report lists none.
        var finished = _clock.UtcNow;
        var report = new ImportReport(runId, Source, referenceDate, expectedCounts, imported, existing, excluded, errors, reconciliation, notes, started, finished);
        // Stores the whole report, counts, reconciliation and notes included, as JSON on the run
        // row and marks it completato.
        _db.Read(c => c.Execute("UPDATE import_runs SET finished_at = @now, status = 'completato', summary_json = @summary WHERE id = @runId", new { now = Iso.Format(finished), summary = Json.Serialize(report), runId }));
        return report;
    }

    // Inserts a completed historical sale with its lines and a single payment.
    private long InsertSale(IDbConnection c, IDbTransaction t, DaneaDocument d, string numbering, string site, long? operatorId, long? customerId, string documentType, long? repairId, string created, Dictionary<string, long> productIds, Dictionary<string, (string Kind, long Id)> lineTargets, string lineKind, string? notes = null, string? sourceKey = null)
    {
        // The source gross total in cents, 0 when absent, is used as subtotal, total and the
        // single payment amount.
        long total = DaneaImporter.Cents(d.GrossTotal) ?? 0;
        // Each VAT summary entry keeps its code with net, VAT and their sum in cents, with 0
        // passed as the second argument; missing amounts count as 0.
        var vat = d.VatSummary.Select(v => new VatBreakdownDto(v.VatCode, 0, DaneaImporter.Cents(v.Net) ?? 0, DaneaImporter.Cents(v.Vat) ?? 0, (DaneaImporter.Cents(v.Net) ?? 0) + (DaneaImporter.Cents(v.Vat) ?? 0))).ToList();
        // Status completata and fiscal status non_richiesto; explicit notes and source key replace
        // the document's own, as the repair registration requires.
        long saleId = c.ExecuteScalar<long>("INSERT INTO sales(number, numbering, site_code, operator_id, customer_id, document_type, status, business_date, subtotal_cents, discount_cents, total_cents, vat_breakdown_json, fiscal_status, notes, repair_id, source, source_key, created_at, updated_at)\n            VALUES (@number, @numbering, @site, @op, @customerId, @documentType, 'completata', @date, @total, 0, @total, @vat, 'non_richiesto', @notes, @repairId, @Source, @key, @created, @created); SELECT last_insert_rowid();", new { number = d.Number, numbering, site, op = operatorId, customerId, documentType, date = d.Date, total, vat = Json.Serialize(vat), notes = notes ?? d.Notes, repairId, Source, key = sourceKey ?? d.SourceKey, created }, t);
        int line = 0;
        foreach (var r in d.Rows)
        {
            // Line numbers start at 1 and follow source row order.
            line++;
            long? productId = r.ProductSourceKey is not null && productIds.TryGetValue(r.ProductSourceKey, out var pid) ? pid : null;
            // Kind precedence: NS74 gives ricarica, SCA gives sca, an unresolved product gives
            // servizio, and otherwise repair registrations give ricambio and sales prodotto.
            string kind = r.VatCode == "NS74" ? "ricarica" : r.VatCode == "SCA" ? "sca" : productId is null ? "servizio" : lineKind == "repair" ? "ricambio" : "prodotto";
            long gross = DaneaImporter.Cents(r.GrossTotal) ?? 0, net = DaneaImporter.Cents(r.NetTotal) ?? 0;
            // A zero quantity is stored as 1, which also keeps the unit-price fallback from
            // dividing by zero.
            double qty = (double)(r.Quantity == 0 ? 1m : r.Quantity);
            // The unit price falls back to gross over quantity, e.g. 1000 cents over 3 gives 333.
            // VAT cents are gross minus net, and a zero or missing purchase price stores a null
            // cost.
            c.ExecuteScalar<long>("INSERT INTO sale_lines(sale_id, line_no, product_id, description, kind, quantity, unit_price_cents, discount_cents, total_cents, vat_code, vat_cents, cost_cents, source_key)\n                VALUES (@saleId, @lineNo, @productId, @description, @kind, @quantity, @unit, 0, @gross, @vat, @vatCents, @cost, @key); SELECT last_insert_rowid();", new { saleId, lineNo = line, productId, description = string.IsNullOrWhiteSpace(r.Description) ? "Riga" : r.Description.Trim(), kind, quantity = qty, unit = DaneaImporter.Cents(r.GrossPrice) ?? (long)Math.Round(gross / qty), gross, vat = r.VatCode, vatCents = gross - net, cost = DaneaImporter.Cents(r.PurchasePrice) is not 0 ? DaneaImporter.Cents(r.PurchasePrice) : null, key = r.SourceKey }, t);
            // Sales map rows to the sale id; repair registrations map them to the repair id, or to
            // the sale id when no repair id is given.
            lineTargets[r.SourceKey] = (lineKind, lineKind == "sale" ? saleId : repairId ?? saleId);
        }
        // A null payment gives non_indicato, and a listed label maps ignoring case, e.g. bancomat
        // to bancomat. Text starting with Bonifico gives bonifico, and anything else altro.
        string method = d.Payment is null ? "non_indicato" : PaymentMethods.TryGetValue(d.Payment, out var m) ? m : d.Payment.StartsWith("Bonifico", StringComparison.OrdinalIgnoreCase) ? "bonifico" : "altro";
        // One payment covers the whole total; only non_indicato payments get a reference text.
        c.Execute("INSERT INTO payments(sale_id, method, amount_cents, reference, created_at) VALUES (@saleId, @method, @total, @reference, @created)", new { saleId, method, total, reference = method == "non_indicato" ? "Pagamento non indicato in Danea" : null, created }, t);
        return saleId;
    }

    /// <summary>
    /// Keys compare ignoring case, and several labels collapse into one local method, e.g. both
    /// cheque labels give assegno.
    /// </summary>
    private static readonly Dictionary<string, string> PaymentMethods = new(StringComparer.OrdinalIgnoreCase) { ["Contanti"] = "contanti", ["Incasso corrispettivi"] = "contanti", ["Bancomat"] = "bancomat", ["Carta di credito"] = "carta", ["PayPal"] = "carta", ["TeamSystem Pay"] = "carta", ["Assegno"] = "assegno", ["Assegno circolare"] = "assegno" };

    /// <summary>
    /// Keeps category cache keys equal regardless of name case; the hash lowercases the name so
    /// that equal keys hash alike.
    /// </summary>
    private sealed class TupleComparer : IEqualityComparer<(string Name, long? Parent)>
    {
        public bool Equals((string Name, long? Parent) x, (string Name, long? Parent) y) => string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase) && x.Parent == y.Parent;
        public int GetHashCode((string Name, long? Parent) obj) => HashCode.Combine(obj.Name.ToLowerInvariant(), obj.Parent);
    }

    /// <summary>
    /// Returns the id for a name under a parent from the cache, else from the table ignoring case,
    /// else by inserting a new vendita category, and caches it under the lowercased name. The IS
    /// comparison also matches a NULL parent, so roots are found as well.
    /// </summary>
    private static long EnsureCategory(IDbConnection c, IDbTransaction t, string name, long? parentId, Dictionary<(string, long?), long> cache)
    {
        var key = (name.ToLowerInvariant(), parentId);
        if (cache.TryGetValue(key, out var id)) return id;
        var existing = c.ExecuteScalar<long?>("SELECT id FROM categories WHERE name = @name COLLATE NOCASE AND parent_id IS @parentId", new { name, parentId }, t);
        id = existing ?? c.ExecuteScalar<long>("INSERT INTO categories(name, parent_id, kind) VALUES (@name, @parentId, 'vendita'); SELECT last_insert_rowid();", new { name, parentId }, t);
        cache[key] = id; return id;
    }

    /// <summary>
    /// Returns the code only when vat_codes holds it, so a product's vat_code is either an existing
    /// code or null; a null code stays null.
    /// </summary>
    private static string? VatOrNull(IDbConnection c, IDbTransaction t, string? code) => code is not null && c.ExecuteScalar<long>("SELECT COUNT(*) FROM vat_codes WHERE code = @code", new { code }, t) > 0 ? code : null;
    private static long CountRows(IDbConnection c, IDbTransaction t, string table) => c.ExecuteScalar<long>("SELECT COUNT(*) FROM " + table, transaction: t);
    /// <summary>
    /// Converts to cents with halves rounded away from zero: 12.345 gives 1235, -0.005 gives -1,
    /// and null stays null.
    /// </summary>
    private static long? Cents(decimal? value) => value is null ? null : (long)Math.Round(value.Value * 100m, MidpointRounding.AwayFromZero);
    /// <summary>
    /// A local timestamp is cut to its first 19 characters, date and time to the second, parsed,
    /// and given the Rome offset in force at that moment. Otherwise the date alone at noon Rome
    /// time is used, and when both fail the current UTC time is returned.
    /// </summary>
    private static string ToUtc(string date, string? localTimestamp) { if (localTimestamp is not null && DateTime.TryParse(localTimestamp.Length > 19 ? localTimestamp[..19] : localTimestamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) return Iso.Format(new DateTimeOffset(parsed, Iso.Rome.GetUtcOffset(parsed))); return DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? Iso.Format(new DateTimeOffset(d.AddHours(12), Iso.Rome.GetUtcOffset(d.AddHours(12)))) : Iso.Format(DateTimeOffset.UtcNow); }
    /// <summary>
    /// Only increments an in-memory counter, unlike record, which also writes an audit row.
    /// </summary>
    private static void Bump(Dictionary<string, int> bucket, string key) => bucket[key] = bucket.GetValueOrDefault(key) + 1;
}
