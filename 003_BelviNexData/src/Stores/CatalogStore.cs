/*
 * Reads and writes the product catalog in a SQLite database through Dapper: VAT codes, a two-level
 * category tree, price lists, products with their extra barcodes and stock rows, and markup rules
 * used for price suggestions. Reads go through db.Read, and each write goes through
 * db.InTransaction, with request validation first and uniqueness checks inside the transaction.
 * Each write stores an audit entry in the same transaction. BuildDtos turns product rows into DTOs
 * by fetching related stock, barcodes, categories, suppliers and VAT rates in a few set-based
 * queries. Product create and update also record a change inside the transaction and publish it
 * through the notifier only after InTransaction returns.
 */
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

/// <summary>Anagrafica prodotti, categorie, aliquote IVA e listini.</summary>
public sealed class CatalogStore
{
    /// <summary>
    /// Shared database wrapper; queries run through Read, writes through InTransaction.
    /// </summary>
    private readonly SqliteDatabase db;
    /// <summary>
    /// Source of the timestamp taken once per write through Iso.Now and reused for audit,
    /// created_at and updated_at.
    /// </summary>
    private readonly IClock clock;
    /// <summary>
    /// Receives the change record built inside product transactions, published after the
    /// transaction call has returned.
    /// </summary>
    private readonly IChangeNotifier notifier;
    
    public CatalogStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier)
    { this.db = db; this.clock = clock; this.notifier = notifier; }
    // --- IVA ---
    
    public IReadOnlyList<VatCodeDto> VatCodes(bool includeInactive = false) => db.Read<List<VatCodeDto>>(c
        =>c.Query<VatCode>(includeInactive ? "SELECT * FROM vat_codes ORDER BY rate DESC, code" : "SELECT * FROM vat_codes WHERE active = 1 ORDER BY rate DESC, code")
            .Select(v => new VatCodeDto(v.Code, v.Rate, v.Kind, v.Description, v.EcrDepartment, v.Active)).ToList());
    
    /// <summary>
    /// Includes inactive codes, so products still pointing at a retired code resolve a rate; keys
    /// compare case-insensitively.
    /// </summary>
    public Dictionary<string, double> VatRates() => db.Read(c
        =>c.Query<VatCode>("SELECT * FROM vat_codes").ToDictionary(v
        =>v.Code, v =>v.Rate, StringComparer.OrdinalIgnoreCase));
    
    /// <summary>
    /// Returns the request object as received, not the stored row, so the trimmed code and
    /// defaulted kind are not reflected in the result.
    /// </summary>
    public VatCodeDto UpsertVatCode(VatCodeDto request, Actor actor)
    {
        // The code is required and at most 20 characters; the rate must lie between 0 and 100
        // inclusive.
        new Validator().Require(request.Code, "Codice IVA", 20).Must(request.Rate >= 0 && request.Rate <= 100, "Aliquota IVA fuori intervallo.").ThrowIfInvalid();
        var now = Iso.Now(clock);
        db.InTransaction((c, t) =>
        {
            // ON CONFLICT(code) turns the insert into an overwrite of every column. A blank Kind
            // is stored as "imponibile", and Active stores 0 only when it is explicitly false.
            c.Execute("""
                INSERT INTO vat_codes(code, rate, kind, description, ecr_department, active) VALUES (@Code, @Rate, @Kind, @Description, @EcrDepartment, @Active)
                ON CONFLICT(code) DO UPDATE SET rate = excluded.rate, kind = excluded.kind, description = excluded.description, ecr_department = excluded.ecr_department, active = excluded.active
                """,
                new
                {
                    Code = request.Code.Trim(),
                    request.Rate,
                    Kind = string.IsNullOrWhiteSpace(request.Kind) ? "imponibile" : request.Kind,
                    request.Description,
                    request.EcrDepartment,
                    Active = request.Active == false ? 0 : 1
                }, t);
            // Audited under request.Code as given, with no previous state recorded.
            StoreHelpers.Audit(c, t, actor, now, "upsert", "vat_code", request.Code, null, request);
        });
        
        return request;
    }
    // --- Categorie ---
    public IReadOnlyList<CategoryDto> CategoryTree() => db.Read(c =>
    {
        // All categories are loaded once, sorted case-insensitively by name; the tree is then
        // assembled in memory with no further queries.
        var all = c.Query<Category>("SELECT * FROM categories ORDER BY name COLLATE NOCASE").ToList();
        // Groups rows by parent id; a lookup keeps source order within each group, so children
        // stay sorted by name as well.
        var byParent = all.ToLookup(x
        =>x.ParentId);
        // Recursive local builder: each node's children are the lookup group keyed by its own id,
        // empty when there are none.
        CategoryDto Build(Category cat)
        =>new(cat.Id, cat.Name, cat.ParentId, cat.Kind, byParent[cat.Id].Select(Build).ToList());
        // Roots are the rows whose ParentId is null; a category whose parent row is absent never
        // appears in the tree.
        return byParent[null].Select(Build).ToList();
    });
    
    /// <summary>Tutte le categorie come elenco “piatto”, per associarle a regole o listini.</summary>
    public Dictionary<long, Category> Categories() => db.Read(c
        =>c.Query<Category>("SELECT * FROM categories").ToDictionary(x =>x.Id));
    
    /// <summary>
    /// Crea o aggiorna una categoria. Le sottocategorie sono supportate su un livello solo:
    /// niente cicli e niente nipoti, in linea con gli schemi delle casse e dei negozi.
    /// Il nome è unico all'interno dello stesso padre, ignorando maiuscole.
    /// </summary>
    public Category UpsertCategory(long? id, CategoryUpsertRequest request, Actor actor)
    {
        // The name is required and limited to 120 characters.
        new Validator().Require(request.Name, "Nome categoria", 120).ThrowIfInvalid();
        // A blank kind defaults to "vendita"; any other value outside the three allowed kinds is
        // rejected before the database is touched.
        var kind = string.IsNullOrWhiteSpace(request.Kind) ? "vendita" : request.Kind;
        if (kind is not ("vendita" or "ricambio" or "servizio")) throw new ValidationException("Tipo categoria non valido.");
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            // These checks keep the tree at two levels: they run only when a parent is given.
            if (request.ParentId is { } parent)
            {
                // The parent must exist, be top-level itself and not be the category being saved.
                // With id null, "id IS NOT NULL" matches every row, so no row is excluded.
                var parentExists = c.ExecuteScalar<long>("SELECT COUNT(*) FROM categories WHERE id = @p AND parent_id IS NULL AND id IS NOT @id", new { p = request.ParentId, id }, t);
                if (parentExists == 0) throw new ValidationException("La categoria padre non esiste o è a sua volta una sottocategoria.");
                // A category that already has children cannot be moved under another one, which
                // would create grandchildren.
                if (id is not null && c.ExecuteScalar<long>("SELECT COUNT(*) FROM categories WHERE parent_id = @id", new { id }, t) > 0)
                    throw new ValidationException("Una categoria con sottocategorie non può diventare una sottocategoria.");
            }

            // "parent_id IS @parent" also matches NULL to NULL, so top-level names are checked
            // against each other. "id IS NOT @id" leaves the row being updated out of the check.
            var duplicate = c.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM categories WHERE name = @name COLLATE NOCASE AND parent_id IS @parent AND id IS NOT @id",
                new { name = request.Name.Trim(), parent = request.ParentId, id }, t);
            if (duplicate > 0) throw new ValidationException("Esiste già una categoria con questo nome nello stesso livello.");    
            // Id of the row to reread and audit, new or existing.
            long rowId;
            if (id is null)
            {
                // Insert and last_insert_rowid() run in one command on the same connection,
                // returning the new id.
                rowId = c.ExecuteScalar<long>("INSERT INTO categories(name, parent_id, kind) VALUES (@name, @parent, @kind); SELECT last_insert_rowid();",
                    new { name = request.Name.Trim(), parent = request.ParentId, kind }, t);
            }
            else
            {
                rowId = id.Value;
                // Zero affected rows means no category has this id; the parent and duplicate
                // checks above have already run by then.
                if (c.Execute("UPDATE categories SET name = @name, parent_id = @parent, kind = @kind WHERE id = @id", new { name = request.Name.Trim(), parent = request.ParentId, kind, id }, t) == 0)
                    throw new NotFoundException("Categoria non trovata.");
            }
            // Reread so the returned value and the audit carry exactly what is stored.
            var saved = c.QuerySingle<Category>("SELECT * FROM categories WHERE id = @id", new { id = rowId }, t);
            // The action is "create" or "update" depending on whether an id was supplied; no
            // previous state is audited.
            StoreHelpers.Audit(c, t, actor, now, id is null ? "create" : "update", "category", rowId, null, saved);
            return saved;
        }, retry: false);
    }
    /// <summary>
    /// Price lists sorted by code.
    /// </summary>
    public IReadOnlyList<PriceListDto> PriceLists() => db.Read(c =>
        c.Query<PriceList>("SELECT * FROM price_lists ORDER BY code").Select(p => new PriceListDto(p.Id, p.Code, p.Name, p.IsDefault, p.Visible)).ToList());
    // --- Prodotti ---
    public Product? Get(long id) => db.Read(c =>c.QuerySingleOrDefault<Product>("SELECT * FROM products WHERE id = @id", new{id}));
    
    /// <summary>
    /// Two separate reads: the row, then its DTO; null when no product has this id.
    /// </summary>
    public ProductDto? GetDto(long id) => Get(id) is { } p ?BuildDtos([p]).FirstOrDefault() : null;
    
    /// <summary>Ricerca per codice o barcode: è la richiesta tipica di cassa e magazzino.</summary>
    public ProductDto? FindByCodeOrBarcode(string code)
    {
        // When normalization leaves nothing, the result is null and no query runs.
        var normalized=BarcodeInput.Normalize(code);
        if (normalized.Length ==0) return null;
        
        // Only active products match, on the main barcode, the code (case-insensitive) or an extra
        // barcode. The ORDER BY ranks the main barcode first, the code second and extra barcodes
        // last. So a value that is one product's barcode and another's code returns the barcode
        // owner.
        var product=db.Read(c =>c.QueryFirstOrDefault<Product>(
            """
            SELECT p.* FROM products p WHERE p.active = 1 AND (p.barcode = @value OR p.code = @value COLLATE NOCASE
            OR p.id IN (SELECT product_id FROM product_barcodes WHERE barcode = @value)) ORDER BY CASE WHEN p.barcode = @value THEN 0 WHEN p.code = @value THEN 1 ELSE 2 END LIMIT 1
            """, new { value = normalized}));
        // Reuses the batch builder for the single match.
        return product is null ?null: BuildDtos([product]).First();
    }
    /// <summary>
    /// Builds the WHERE clause from optional filters, then counts and pages within one Read.
    /// </summary>
    public Page<ProductDto> Search(ProductsQuery query)
    {
        // Page size is clamped to 1–2000 and the page number to at least 1; for example PageSize 0
        // becomes 1 and 5000 becomes 2000.
        var pageSize = Math.Clamp(query.PageSize, 1, 2000);
        var pageNumber = Math.Max(1, query.PageNumber);
        // Fragments are fixed SQL text joined with AND; every user value travels as a named
        // parameter in p.
        var where = new List<string>();
        var p = new DynamicParameters();
        // A null Active means both active and inactive products.
        if (query.Active is not null) { where.Add("p.active = @active"); p.Add("active", query.Active.Value ? 1 : 0); }
        if (!string.IsNullOrWhiteSpace(query.Kind)) { where.Add("p.kind = @kind"); p.Add("kind", query.Kind); }
        // A category filter matches a product through either its main category or its subcategory.
        if (query.CategoryId is not null) { where.Add("(p.category_id = @cat OR p.subcategory_id = @cat)"); p.Add("cat", query.CategoryId); }
        
        // Free text is matched with LIKE on code, barcode, description, brand and model. It is
        // also matched on extra barcodes and on the name of the main category, but not the
        // subcategory.
        if (!string.IsNullOrWhiteSpace(query.Query))
        {         where.Add("(p.code LIKE @like COLLATE NOCASE OR p.barcode LIKE @like OR p.description LIKE @like COLLATE NOCASE OR p.brand LIKE @like COLLATE NOCASE OR p.model LIKE @like COLLATE NOCASE\r\n                OR p.id IN (SELECT product_id FROM product_barcodes WHERE barcode LIKE @like)\r\n                OR p.category_id IN (SELECT id FROM categories WHERE name LIKE @like COLLATE NOCASE))");
            // The pattern comes from StoreHelpers.Like.
            p.Add("like", StoreHelpers.Like(query.Query));
        }
        // A product is low on stock when any of its stock rows is at or below that site's minimum
        // or the product's reorder level. A null SiteCode checks every site.
        if (query.LowStockOnly == true)// la soglia vale sia come livello minimo del magazzino sia come riordino del prodotto
        {
            where.Add("EXISTS (SELECT 1 FROM stock_levels s WHERE s.product_id = p.id AND (@site IS NULL OR s.site_code = @site) AND ((s.min_quantity IS NOT NULL AND s.quantity <= s.min_quantity) OR (p.reorder_level IS NOT NULL AND s.quantity <= p.reorder_level)))");
            // Added only with this filter, since @site appears only in this fragment.
            p.Add("site", query.SiteCode);
        }
        // "1=1" keeps "WHERE" valid when no filter was given.
        var clause = where.Count == 0 ?"1=1" : string.Join(" AND ", where);
        // Zero-based row offset: page 3 with size 50 skips 100 rows.
        p.Add("offset", (pageNumber - 1) * pageSize);
        p.Add("limit", pageSize);
        return db.Read(c =>
        {
            // The total uses the same clause and parameters as the page query, so it counts every
            // match, not just this page.
            var total = (int)c.ExecuteScalar<long>("SELECT COUNT(*) FROM products p WHERE " + clause, p);
            // Rows are sorted by description, ignoring case.
            var rows = c.Query<Product>("SELECT p.* FROM products p WHERE " + clause + " ORDER BY p.description COLLATE NOCASE LIMIT @limit OFFSET @offset", p).ToList();
            // DTOs are built on the same connection inside this Read.
            return new Page<ProductDto>(BuildDtos(rows, c), total, pageNumber, pageSize);
        });
    }
    
    /// <summary>Componenta e decorazione in query separate, tutte per id: niente N+1 su griglie di migliaia di righe.</summary>
    public IReadOnlyList<ProductDto> BuildDtos(IReadOnlyList<Product> products) => db.Read(c
        =>BuildDtos(products, c));
    
    /// <summary>
    /// Shared builder; the optional transaction lets writes see their own uncommitted rows.
    /// </summary>
    private static IReadOnlyList<ProductDto> BuildDtos(IReadOnlyList<Product> products, System.Data.IDbConnection c, System.Data.IDbTransaction? t = null)
    {
        // An empty input returns an empty list without issuing any query.
        if (products.Count == 0) return [];
        // Dapper expands "IN @ids" into one parameter per id.
        var ids = products.Select(x =>x.Id).ToArray();
        // Stock and extra barcodes are fetched only for these ids and grouped by product. A lookup
        // returns an empty group for a product without rows.
        var stock = c.Query<StockLevel>("SELECT * FROM stock_levels WHERE product_id IN @ids", new { ids }, t).ToLookup(s
            =>s.ProductId);
        var barcodes = c.Query<(long ProductId, string Barcode)>("SELECT product_id, barcode FROM product_barcodes WHERE product_id IN @ids", new { ids }, t)
            .ToLookup(b =>b.ProductId, b=>b.Barcode);
        // Categories, suppliers and VAT codes are read as whole tables on every call, whatever the
        // number of products.
        var categories = c.Query<Category>("SELECT * FROM categories", transaction: t).ToDictionary(x =>x.Id);
        var suppliers = c.Query<(long Id, string Name)>("SELECT id, name FROM suppliers", transaction: t).ToDictionary(x =>x.Id, x
            =>x.Name);
        var vat = c.Query<VatCode>("SELECT * FROM vat_codes", transaction: t).ToDictionary(v =>v.Code, v
            =>v.Rate, StringComparer.OrdinalIgnoreCase);
        // Names are resolved through the dictionaries, giving null when an id is unknown. The VAT
        // rate is 0 when the product has no code or the code is not in the table.
        return [.. products.Select(x
            =>new ProductDto(
                x.Id, x.Code, x.Barcode, x.Description, x.Kind, x.CategoryId,
                x.CategoryId is { } cid && categories.GetValueOrDefault(cid) is
            {
            }
            ccat?ccat.Name : null, x.SubcategoryId, x.SubcategoryId is { } sid && categories.GetValueOrDefault(sid) is
            {
            }
            scat?scat.Name : null,
                x.Brand, x.Model, x.Color, x.Unit, x.VatCode, x.VatCode ==null ?0 : vat.GetValueOrDefault(x.VatCode),
                x.CostCents, x.LastPurchaseCostCents, x.NetPriceCents, x.PriceCents, x.SupplierId, x.SupplierId is
            {
            }
            sup?suppliers.GetValueOrDefault(sup):null,
                x.SupplierCode, x.SerialTracked, x.ManageStock, x.ReorderLevel, x.Notes, x.PublishWeb, x.Active,
                stock[x.Id].Select(s
                    =>new StockLevelDto(s.SiteCode, s.Quantity, s.Reserved, s.Location, s.MinQuantity)).ToList(),
                barcodes[x.Id].ToList(), x.CreatedAt, x.UpdatedAt, x.Version,x.CostBasis))];
    }
    
    /// <summary>
    /// Creates a product with a stock row per active site, audits it and publishes the change.
    /// </summary>
    public ProductDto Create(ProductUpsertRequest request, Actor actor, bool canSeeCosts)
    {
        // Validation runs before any transaction is opened.
        Validate(request);
        var now = Iso.Now(clock);
        var (dto, change) = db.InTransaction((c, t) =>
        {
            // A blank code is replaced with the next free numeric code; see NextProductCode.
            var code = StoreHelpers.Clean(request.Code) ?? NextProductCode(c, t);
            // Code uniqueness ignores case.
            var taken = c.ExecuteScalar<long>("SELECT COUNT(*) FROM products WHERE code = @code COLLATE NOCASE", new { code }, t);
            if (taken > 0) throw new ValidationException($"Il codice articolo {code} è già usato.");
            var barcode = StoreHelpers.Clean(request.Barcode);

            // A barcode is generated only when none was given and generation was requested. It is
            // an EAN-13 with prefix "200" built from the "barcode-prodotti" counter.
            if (barcode == null && request.GenerateBarcode) barcode = Ean13.Make("200", StoreHelpers.NextNumber(c, t, "barcode-prodotti"));
            // With productId null, every product counts, so the barcode must be unused as any main
            // or extra barcode.
            EnsureBarcodeFree(c, t, barcode, null);
            // The VAT code must exist, active or not; a null code is allowed.
            EnsureVat(c, t, request.VatCode);
            // New rows are marked with source 'manuale' and get the same created_at and
            // updated_at.
            var id = c.ExecuteScalar<long>("""
                INSERT INTO products(code, barcode, description, kind, category_id, subcategory_id, brand, model, color, unit, vat_code, cost_cents, cost_basis, net_price_cents, price_cents, supplier_id, supplier_code, serial_tracked, manage_stock, reorder_level, notes, publish_web, active, source, created_at, updated_at)
                VALUES (@code, @barcode, @Description, @Kind, @CategoryId, @SubcategoryId, @Brand, @Model, @Color, @Unit, @VatCode, @CostCents, @CostBasis, @NetPriceCents, @PriceCents, @SupplierId, @SupplierCode, @SerialTracked, @ManageStock, @ReorderLevel, @Notes, @PublishWeb, @Active, 'manuale', @now, @now); SELECT last_insert_rowid();
                """, Parameters(request, code, barcode, now, c, t), t);
            // Extra barcodes are added after the insert, since they need the new id.
            SaveExtraBarcodes(c, t, id, request.ExtraBarcodes);
            // Ogni sede avvia a scorta zero, così turni di inventario e livelli minimi trovano la riga da aggiornare.
            foreach (var site in c.Query<string>("SELECT code FROM sites WHERE active = 1", transaction: t))
                c.Execute("INSERT OR IGNORE INTO stock_levels(product_id, site_code, quantity, reserved, updated_at) VALUES (@id, @site, 0, 0, @now)", new { id, site, now }, t);
            // The DTO is built inside the transaction so it sees the new stock rows.
            var saved = BuildDtos([c.QuerySingle<Product>("SELECT * FROM products WHERE id = @id", new { id }, t)], c, t).First();
            StoreHelpers.Audit(c, t, actor, now, "create", "product", id, null, saved);
            // The change record is created inside the transaction and published only after it
            // returns.
            return (saved, StoreHelpers.Change(c, t, now, "product", id, "create"));
        }, retry: false);
        notifier.Publish(change);
        // Callers without cost permission get the DTO with its cost fields cleared.
        return canSeeCosts ? dto : HideCosts(dto);
    }
    /// <summary>
    /// Updates under optimistic concurrency; fields the caller may not see or edit keep their
    /// stored values.
    /// </summary>
    public ProductDto Update(long id, ProductUpsertRequest request, Actor actor, bool canSeeCosts, bool canEditPrices)
    {
        Validate(request);
        var now = Iso.Now(clock);
        var (dto, change) = db.InTransaction((c, t) =>
        {
            // Missing products fail before any other check.
            var before = c.QuerySingleOrDefault<Product>("SELECT * FROM products WHERE id = @id", new { id }, t) ?? throw new NotFoundException("Articolo non trovato.");
            // Compares the caller's expected version with the stored one before anything is
            // written.
            StoreHelpers.EnsureVersion(request.ExpectedVersion, before.Version, "L'articolo");
            // Unlike Create, a blank code keeps the existing code instead of generating one.
            var code = StoreHelpers.Clean(request.Code) ?? before.Code;
            // Uniqueness check ignoring case, excluding this product.
            var taken = c.ExecuteScalar<long>("SELECT COUNT(*) FROM products WHERE code = @code COLLATE NOCASE AND id <> @id", new { code, id }, t);
            if (taken > 0) throw new ValidationException($"Il codice articolo {code} è già usato.");
            var barcode = StoreHelpers.Clean(request.Barcode);
            if (barcode == null && request.GenerateBarcode) barcode = Ean13.Make("200", StoreHelpers.NextNumber(c, t, "barcode-prodotti"));
            // Passing this product's id lets it keep its own barcode.
            EnsureBarcodeFree(c, t, barcode, id);
            EnsureVat(c, t, request.VatCode);
            // Prezzi di magazzino e costi esistenti sopravvivono agli utenti che non hanno il permesso di vederli.
            var price = canEditPrices ? request.PriceCents : before.PriceCents;
            // Same rule for cost; CostBasis below follows the cost permission as well.
            long? cost = canSeeCosts ? request.CostCents : before.CostCents;
            // The substituted price also drives NetPriceCents, which Parameters derives from
            // PriceCents.
            var p = Parameters(request with { PriceCents = price, CostCents = cost, CostBasis = canSeeCosts ? request.CostBasis : before.CostBasis }, code, barcode, now, c, t);
            p.Add("id", id);
            // Each update raises version by one, so a stale ExpectedVersion is caught on the next
            // save.
            c.Execute("""
                UPDATE products SET code = @code, barcode = @barcode, description = @Description, kind = @Kind, category_id = @CategoryId, subcategory_id = @SubcategoryId, brand = @Brand, model = @Model, color = @Color, unit = @Unit,
                vat_code = @VatCode, cost_cents = @CostCents, cost_basis=@CostBasis, net_price_cents = @NetPriceCents, price_cents = @PriceCents, supplier_id = @SupplierId, supplier_code = @SupplierCode, serial_tracked = @SerialTracked, manage_stock = @ManageStock,
                reorder_level = @ReorderLevel, notes = @Notes, publish_web = @PublishWeb, active = @Active, updated_at = @now, version = version + 1 WHERE id = @id
                """, p, t);
            // A null list leaves extra barcodes untouched; an empty list removes them all.
            SaveExtraBarcodes(c, t, id, request.ExtraBarcodes);
            // Built after the update, so only the product fields show the previous state. Stock
            // rows and extra barcodes in "old" already reflect the current data.
            var old = BuildDtos([before], c, t).First();
            var saved = BuildDtos([c.QuerySingle<Product>("SELECT * FROM products WHERE id = @id", new { id }, t)], c, t).First();
            // The audit stores both the previous and the saved DTO.
            StoreHelpers.Audit(c, t, actor, now, "update", "product", id, old, saved);
            return (saved, StoreHelpers.Change(c, t, now, "product", id, "update"));
        }, retry: false);
        notifier.Publish(change);
        return canSeeCosts ? dto : HideCosts(dto);
    }
    
    /// <summary>
    /// Clears CostCents and LastPurchaseCostCents; CostBasis stays visible.
    /// </summary>
    public static ProductDto HideCosts(ProductDto dto) => dto with { CostCents = null, LastPurchaseCostCents = null };
    
    /// <summary>
    /// Maps a request to the column parameters shared by the product insert and update.
    /// </summary>
    private static DynamicParameters Parameters(ProductUpsertRequest r, string code, string? barcode, string now, System.Data.IDbConnection c, System.Data.IDbTransaction t)
    {
        // The rate is looked up with the code as given, and 0 is used when there is no code or no
        // match.
        var vat = r.VatCode == null ? 0 : c.ExecuteScalar<double?>("SELECT rate FROM vat_codes WHERE code = @v", new { v = r.VatCode }, t) ??0;
        var p = new DynamicParameters();
        p.Add("code", code); p.Add("barcode", barcode); p.Add("Description", r.Description.Trim()); p.Add("Kind", r.Kind);
        p.Add("CategoryId", r.CategoryId); p.Add("SubcategoryId", r.SubcategoryId); p.Add("Brand", StoreHelpers.Clean(r.Brand));
        p.Add("Model", StoreHelpers.Clean(r.Model)); p.Add("Color", StoreHelpers.Clean(r.Color)); p.Add("Unit", StoreHelpers.Clean(r.Unit));
        p.Add("VatCode", StoreHelpers.Clean(r.VatCode)); p.Add("CostCents", r.CostCents); p.Add("CostBasis", r.CostBasis);
        
        // The net price is always derived from the gross PriceCents and that rate; the request
        // carries no separate net value.
        p.Add("NetPriceCents", VatMath.NetFromGross(r.PriceCents, vat));
        p.Add("PriceCents", r.PriceCents); p.Add("SupplierId", r.SupplierId); p.Add("SupplierCode", StoreHelpers.Clean(r.SupplierCode));
        // Booleans are stored as 0/1 integers.
        p.Add("SerialTracked", r.SerialTracked ? 1 : 0); p.Add("ManageStock", r.ManageStock ? 1 : 0);
        p.Add("ReorderLevel", r.ReorderLevel); p.Add("Notes", StoreHelpers.Clean(r.Notes));
        p.Add("PublishWeb", r.PublishWeb ? 1 : 0); p.Add("Active", r.Active ? 1 : 0); p.Add("now", now);
        
        return p;
    }
    
    private static void Validate(ProductUpsertRequest r)
    {
        // Description is required (up to 500 characters) and Kind must be one of ProductKinds.All.
        // Price, cost and reorder level may not be negative, CostBasis must be "net" or "unknown",
        // and Barcode and Code are length-limited.
        new Validator().Require(r.Description, "Descrizione", 500).OneOf(r.Kind, ProductKinds.All, "Tipo articolo").NonNegative(r.PriceCents, "Prezzo di vendita")
         .OneOf(r.CostBasis, ["net", "unknown"], "Base costo").Must(r.CostCents is null or >= 0, "Il costo non può essere negativo.")
         .Must(r.ReorderLevel is null or >= 0d, "La scorta minima non può essere negativa.").MaxLength(r.Barcode, "Barcode", 64).MaxLength(r.Code, "Codice", 50)
         .ThrowIfInvalid();
    }
    private static void EnsureVat(System.Data.IDbConnection c, System.Data.IDbTransaction t, string? vatCode)
    {
        // Only rejects codes absent from vat_codes; a null code passes.
        if (vatCode != null && c.ExecuteScalar<long>("SELECT COUNT(*) FROM vat_codes WHERE code = @v", new { v = vatCode }, t) == 0)
            throw new ValidationException($"Codice IVA sconosciuto: {vatCode}.");
    }
    private static void EnsureBarcodeFree(System.Data.IDbConnection c, System.Data.IDbTransaction t, string? barcode, long? productId)
    {
        // No barcode means nothing to check.
        if (barcode == null) return;
        // UNION ALL looks at main barcodes and extra barcodes in one query. The first hit is
        // enough to reject.
        var existing = c.QueryFirstOrDefault<(long Id, string Description)>(
            """
            SELECT id, description FROM products WHERE barcode = @barcode AND id IS NOT @productId UNION ALL SELECT p.id, p.description FROM product_barcodes b JOIN products p ON p.id = b.product_id WHERE b.barcode = @barcode AND p.id IS NOT @productId LIMIT 1
            """, new { barcode, productId }, t);

        // When no row is found, the default tuple has Id 0, which is taken to mean "free".
        if (existing.Id != 0) throw new ValidationException($"Il barcode {barcode} è già associato a «{existing.Description}».");
    }
    
    /// <summary>
    /// Replace-all semantics: existing extra barcodes are deleted and the cleaned list is inserted.
    /// </summary>
    private static void SaveExtraBarcodes(System.Data.IDbConnection c, System.Data.IDbTransaction t, long productId, IReadOnlyList<string>? barcodes)
    {
        // A null list means the caller did not send barcodes, so nothing changes.
        if (barcodes == null) return;
        c.Execute("DELETE FROM product_barcodes WHERE product_id = @productId", new { productId }, t);
        // Values are cleaned, empty results dropped and exact duplicates removed before insertion.
        foreach (var barcode in barcodes.Select(StoreHelpers.Clean).Where(b
            =>b != null).Distinct())        {
            // Each value is checked against other products, including barcodes inserted earlier in
            // this loop.
            EnsureBarcodeFree(c, t, barcode, productId);
            // Each extra barcode is stored with quantity 1.
            c.Execute("INSERT INTO product_barcodes(product_id, barcode, quantity) VALUES (@productId, @barcode, 1)", new { productId, barcode }, t);
        }
    }
/// <summary>Codice articolo incrementale a 5 cifre.</summary>
    
    public static string NextProductCode(System.Data.IDbConnection c, System.Data.IDbTransaction t)
        =>((c.ExecuteScalar<long?>("SELECT MAX(CAST(code AS INTEGER)) FROM products WHERE code GLOB '[0-9]*' AND code NOT GLOB '*[^0-9]*'", transaction: t)??0) + 1).ToString("D5");
    
    /// <summary>
    /// The static version considers only all-digit codes and returns the highest plus one, padded
    /// to five digits. For example, a highest code of 00042 gives "00043", and past 99999 the
    /// result grows to six digits. This instance wrapper runs outside any transaction, so its value
    /// is a preview a later insert may take.
    /// </summary>
    public string NextProductCode()=> db.Read(c => NextProductCode(c, null));
    /// <summary>
    /// Rules come back sorted by priority (highest first), then by name.
    /// </summary>
    public IReadOnlyList<MarkupRule> MarkupRules(bool includeInactive = false) => db.Read(c =>
        c.Query<MarkupRule>(includeInactive ? "SELECT * FROM markup_rules ORDER BY priority DESC, name" : "SELECT * FROM markup_rules WHERE active = 1 ORDER BY priority DESC, name").ToList());    
    /// <summary>
    /// Maps the stored rule to its DTO; also used as the audit payload.
    /// </summary>
    public static MarkupRuleDto ToDto(MarkupRule r) => new(r.Id, r.Name, r.Scope, r.ScopeValue, r.Kind, r.Value, r.RoundingStepCents, r.RoundingMode, r.Priority, r.Active);
    /// <summary>
    /// Creates a markup rule or updates an existing one after validating scope, kind, value and
    /// rounding.
    /// </summary>
    public MarkupRule SaveMarkupRule(long? id, MarkupRuleUpsertRequest request, Actor actor)
    {
        // Every scope except "globale" needs a ScopeValue. Kind, rounding mode and scope must come
        // from the listed values, and value and rounding step may not be negative.
        new Validator().Require(request.Name, "Nome regola", 120).OneOf(request.Scope, ["globale", "categoria", "marca", "fornitore", "prodotto"], "Ambito")
         .OneOf(request.Kind, ["fisso", "percentuale"], "Tipo ricarico").Must(request.Value >= 0, "Il ricarico non può essere negativo.")
         .Must(request.RoundingStepCents >= 0, "Passo di arrotondamento non valido.").OneOf(request.RoundingMode, ["nearest", "up", "down", "psychological"], "Arrotondamento")
         .Must(request.Scope == "globale" || !string.IsNullOrWhiteSpace(request.ScopeValue), "Indicare a cosa si applica la regola.")
         .ThrowIfInvalid();
        var now = Iso.Now(clock);
        return db.InTransaction((c, t) =>
        {
            long rowId;
            // A "globale" rule stores a null ScopeValue, and Active stores 0 only when it is
            // explicitly false.
            var data = new
            {
                Name = request.Name, Scope = request.Scope, ScopeValue = request.Scope == "globale" ? null : StoreHelpers.Clean(request.ScopeValue), Kind = request.Kind,
                Value = request.Value, RoundingStepCents = request.RoundingStepCents, RoundingMode = request.RoundingMode, Priority = request.Priority, Active = request.Active ==false ? 0 : 1, now, id
            };
            // A null id inserts; any other id must match an existing row.
            if (id is null)
                rowId = c.ExecuteScalar<long>("INSERT INTO markup_rules(name, scope, scope_value, kind, value, rounding_step_cents, rounding_mode, priority, active, created_at, updated_at) VALUES (@Name, @Scope, @ScopeValue, @Kind, @Value, @RoundingStepCents, @RoundingMode, @Priority, @Active, @now, @now); SELECT last_insert_rowid();", data, t);
            else
            {
                rowId = id.Value;
                // Zero affected rows means no rule has this id.
                if (c.Execute("UPDATE markup_rules SET name = @Name, scope = @Scope, scope_value = @ScopeValue, kind = @Kind, value = @Value, rounding_step_cents = @RoundingStepCents, rounding_mode = @RoundingMode, priority = @Priority, active = @Active, updated_at = @now WHERE id = @id", data, t) == 0) throw new NotFoundException("Regola non trovata.");
            }
            var saved = c.QuerySingle<MarkupRule>("SELECT * FROM markup_rules WHERE id = @id", new { id = rowId }, t);
            // The audit records the saved rule as its DTO, with no previous state.
            StoreHelpers.Audit(c, t, actor, now, id is null ?"create" : "update", "markup_rule", rowId, null, ToDto(saved));
            return saved;
        }, retry: false);
    }
    /// <summary>
    /// Suggests a price from cost, VAT and the active markup rules.
    /// </summary>
    public PriceSuggestionDto Suggest(PriceSuggestRequest request)
    {
        // When no VAT code is given, 22 is used as the rate; an unknown code gives 0.
        var vat = request.VatCode == null ? 22 : VatRates().GetValueOrDefault(request.VatCode, 0);
        // Only active rules are passed to the calculator, already sorted by priority.
        var s = PriceCalculator.Suggest(request.CostCents, vat, MarkupRules(), new(request.ProductId, request.CategoryName, request.Brand, request.SupplierId));
        // The applied rule id is null when no rule matched.
        return new(s.CostCents, s.NetCents, s.VatCents, s.GrossCents, s.MarkupCents, s.MarginPercent, s.VatRate, s.Explanation, s.AppliedRule?.Id);
    }
}
