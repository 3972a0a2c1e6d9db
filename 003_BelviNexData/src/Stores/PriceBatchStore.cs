/*
 * Builds, lists, applies, cancels and exports bulk price increases that only an administrator may
 * use. Each increase is kept as one batch row plus one line row per product. Preview filters the
 * active products, works out each new gross price and stores the batch together with a snapshot of
 * each product. Apply later checks every product against that snapshot and writes all new prices
 * in one transaction, or none of them. Apply and Cancel only act on batches in state draft. Change
 * events are published only after the transaction call returns.
 */
using System.Data;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using static BelviNex.Data.Infrastructure.StoreHelpers;

namespace BelviNex.Data.Stores;

/// <summary>Maggiorazioni massive preparate e applicate esclusivamente dall'amministratore.</summary>
public sealed class PriceBatchStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier)
{
    private readonly SqliteDatabase _db = db;
    private readonly IClock _clock = clock;
    private readonly IChangeNotifier _notifier = notifier;

    /// <summary>
    /// Callers need both the PricesEdit permission and admin status, so a non-admin user who holds
    /// the permission still gets ForbiddenException.
    /// </summary>
    private static void Require(Principal p) { p.Require(Permission.PricesEdit); if (!p.IsAdmin) throw new ForbiddenException("Le maggiorazioni massive sono riservate all'amministratore."); }
    /// <summary>
    /// Out-of-range paging is clamped rather than rejected: page 0 becomes 1 and pageSize 500
    /// becomes 100. The offset is computed as a long (page-1L), so a huge page number cannot
    /// overflow int.
    /// </summary>
    public Page<PriceBatchDto> List(Principal p,int page=1,int pageSize=50)
    { Require(p); page=Math.Max(1,page); pageSize=Math.Clamp(pageSize,1,100); return _db.Read(c=>new Page<PriceBatchDto>(c.Query<BatchRow>("SELECT * FROM price_batches ORDER BY id DESC LIMIT @pageSize OFFSET @offset",new{pageSize,offset=(page-1L)*pageSize}).Select(Dto).ToArray(),c.ExecuteScalar<int>("SELECT COUNT(*) FROM price_batches"),page,pageSize)); }
    public PriceBatchDto Get(long id,Principal p){Require(p);return _db.Read(c=>Dto(Load(c,null,id)));}
    /// <summary>
    /// The total comes from the batch's stored Products count, not from a COUNT query. Load throws
    /// NotFoundException for an unknown batch before any lines are read. Ordering by code and then
    /// product_id keeps the pages stable when codes repeat.
    /// </summary>
    public Page<PriceBatchLineDto> Lines(long id,Principal p,int page=1,int pageSize=100)
    { Require(p); page=Math.Max(1,page); pageSize=Math.Clamp(pageSize,1,100); return _db.Read(c=>{ var b=Load(c,null,id); return new Page<PriceBatchLineDto>(c.Query<LineRow>("SELECT * FROM price_batch_lines WHERE batch_id=@id ORDER BY code,product_id LIMIT @pageSize OFFSET @offset",new{id,pageSize,offset=(page-1L)*pageSize}).Select(Dto).ToArray(),b.Products,page,pageSize); }); }

    /// <summary>
    /// Validation runs before any database work. The basis must be gross or net, the increase must
    /// be positive, any kind must be known, the cleaned note must be 3 to 2000 characters and
    /// RequestId must parse as a GUID.
    /// </summary>
    public PriceBatchDto Preview(PriceBatchPreviewRequest r,Principal p,Actor actor)
    {
        Require(p); if (r.Basis is not ("gross" or "net")||r.IncreaseCents<=0) throw new ValidationException("Indicare una maggiorazione positiva e la base IVA (ivata o netta)."); if (r.Kind!=null&&!ProductKinds.All.Contains(r.Kind)) throw new ValidationException("Tipo articolo non valido."); var note=Clean(r.Note); if ((note?.Length??0)<3||note!.Length>2000) throw new ValidationException("Indicare la motivazione da 3 a 2000 caratteri."); if (!Guid.TryParse(r.RequestId,out _)) throw new ValidationException("Identificativo richiesta non valido.");
        // The hash covers the whole serialized request. Resending a RequestId returns the stored
        // batch only if every parameter matches; otherwise it raises ConcurrencyException instead
        // of creating a second batch.
        var hash=Tokens.Sha256Hex(Json.Serialize(r));
        return _db.InTransaction(
        (c,t)=>{var existing=c.QuerySingleOrDefault<BatchRow>("SELECT * FROM price_batches WHERE request_id=@request",new{request=r.RequestId},t);if(existing!=null){if(existing.RequestHash!=hash)throw new ConcurrencyException("Richiesta già usata con parametri diversi.");return Dto(existing);}
            // The LEFT JOIN keeps products whose VAT code is missing, so the check below rejects
            // them rather than leaving them out silently. A category filter matches either
            // category or subcategory. A text query is tried against several product fields, extra
            // barcodes and category names (case-insensitive).
            var products=c.Query<ProductRow>("SELECT p.id product_id,p.code,p.description,p.brand,p.vat_code,v.rate vat_rate,p.price_cents old_gross_cents,p.version product_version FROM products p LEFT JOIN vat_codes v ON v.code=p.vat_code WHERE p.active=1 AND (@kind IS NULL OR p.kind=@kind) AND (@category IS NULL OR p.category_id=@category OR p.subcategory_id=@category) AND (@like IS NULL OR p.code LIKE @like OR p.description LIKE @like OR p.brand LIKE @like OR p.model LIKE @like OR p.barcode LIKE @like OR p.id IN (SELECT product_id FROM product_barcodes WHERE barcode LIKE @like) OR p.category_id IN (SELECT id FROM categories WHERE name LIKE @like COLLATE NOCASE)) ORDER BY p.id",new{kind=r.Kind,category=r.CategoryId,like=string.IsNullOrWhiteSpace(r.Query)?null:Like(r.Query)},t).ToArray();
            // An empty match raises an error before anything is inserted.
            if(products.Length==0)throw new ValidationException("Nessun articolo attivo corrisponde ai filtri.");
            // One product with a non-positive price, no VAT code, or a rate outside 0 to 100
            // aborts the whole preview.
            var lines=new List<LineRow>();foreach(var item in products){if(item.OldGrossCents<=0||item.VatCode==null||item.VatRate is null or < .0 or > 100)throw new ValidationException($"Articolo {item.Code}: prezzo positivo o base IVA non verificati. Correggere il prodotto prima della maggiorazione.");
                // On the gross basis, an old price of 1220 cents plus 100 gives 1320. On the net
                // basis the increase is added to the net price and converted back to gross.
                // Checked arithmetic raises OverflowException, and so does a new gross that is not
                // higher than the old one. Both become a ValidationException that names the
                // product.
                try{var rate=item.VatRate.Value;var newGross=r.Basis=="gross"?checked(item.OldGrossCents+r.IncreaseCents):VatMath.GrossFromNet(checked(VatMath.NetFromGross(item.OldGrossCents,rate)+r.IncreaseCents),rate);if(newGross<=item.OldGrossCents)throw new OverflowException();lines.Add(new(){ProductId=item.ProductId,Code=item.Code,Description=item.Description,Brand=item.Brand,VatCode=item.VatCode,VatRate=rate,OldGrossCents=item.OldGrossCents,NewGrossCents=newGross,NewNetCents=VatMath.NetFromGross(newGross,rate),ProductVersion=item.ProductVersion});}catch(OverflowException){throw new ValidationException($"Articolo {item.Code}: importo fuori intervallo.");}}
            // The header stores the line count; Apply and Lines rely on it later. The
            // last_insert_rowid() value gives the new batch id.
            var now=Iso.Now(_clock);var batchId=c.ExecuteScalar<long>("INSERT INTO price_batches(basis,increase_cents,note,query,kind,category_id,products,created_at,operator_id,request_id,request_hash) VALUES(@basis,@increase,@note,@query,@kind,@category,@count,@now,@op,@request,@hash); SELECT last_insert_rowid();",new{basis=r.Basis,increase=r.IncreaseCents,note,query=Clean(r.Query),kind=r.Kind,category=r.CategoryId,count=lines.Count,now,op=p.OperatorId,request=r.RequestId,hash},t);
            // Each line keeps the product version, old price and VAT code and rate. Apply compares
            // these with the live product.
            foreach(var x in lines)c.Execute("INSERT INTO price_batch_lines(batch_id,product_id,code,description,brand,vat_code,vat_rate,old_gross_cents,new_gross_cents,new_net_cents,product_version) VALUES(@id,@ProductId,@Code,@Description,@Brand,@VatCode,@VatRate,@OldGrossCents,@NewGrossCents,@NewNetCents,@ProductVersion)",new{id=batchId,x.ProductId,x.Code,x.Description,x.Brand,x.VatCode,x.VatRate,x.OldGrossCents,x.NewGrossCents,x.NewNetCents,x.ProductVersion},t);
            Audit(c,t,actor with{OperatorId=p.OperatorId},now,"preview","price_batch",batchId,null,new{r.Basis,r.IncreaseCents,note,lines=lines.Count});
            return Dto(Load(c,t,batchId));},false);
    }

    public PriceBatchDto Apply(long id,PriceBatchActionRequest r,Principal p,Actor actor)
    {
        Require(p);
        var (result,changes)=_db.InTransaction((c,t)=>
        { var b=Load(c,t,id); if(b.State=="applied") return (Dto(b),Array.Empty<ChangeEvent>()); EnsureVersion(r.ExpectedVersion,b.Version,"Il lotto prezzi"); if(b.State!="draft")throw new ConcurrencyException("Il lotto è già chiuso.");
            // A line count that differs from the header aborts Apply before any price changes.
            var lines=c.Query<LineRow>("SELECT * FROM price_batch_lines WHERE batch_id=@id ORDER BY product_id",new{id},t).ToArray(); if(lines.Length!=b.Products)throw new ValidationException("Anteprima incompleta: nessun prezzo modificato.");
            // Every product is checked before any update. It must still be active and have the
            // same version, price, VAT code and rate as the snapshot. One mismatch aborts Apply,
            // so prices are never partly applied.
            foreach(var x in lines)if(c.ExecuteScalar<long>("SELECT COUNT(*) FROM products p JOIN vat_codes v ON v.code=p.vat_code WHERE p.id=@ProductId AND p.active=1 AND p.version=@ProductVersion AND p.price_cents=@OldGrossCents AND p.vat_code=@VatCode AND v.rate=@VatRate",x,t)!=1)throw new ConcurrencyException($"Articolo {x.Code} modificato dopo l'anteprima: rigenerare il lotto. Nessun prezzo applicato.");
            // Each product's version is bumped so that other holders of the old version see the
            // change. Change events are only collected here.
            var now=Iso.Now(_clock);var changes=new List<ChangeEvent>();foreach(var x in lines){c.Execute("UPDATE products SET price_cents=@NewGrossCents,net_price_cents=@NewNetCents,version=version+1,updated_at=@now WHERE id=@ProductId",new{x.NewGrossCents,x.NewNetCents,now,x.ProductId},t);changes.Add(Change(c,t,now,"product",x.ProductId,"update"));}
            c.Execute("UPDATE price_batches SET state='applied',applied_at=@now,version=version+1 WHERE id=@id",new{id,now},t);
            Audit(c,t,actor with{OperatorId=p.OperatorId},now,"apply","price_batch",id,new{state=b.State},new{state="applied",lines=lines.Length,b.Note});
            return (Dto(Load(c,t,id)),changes.ToArray());},false);
        // Events are published after InTransaction returns, so subscribers are not told about work
        // that was rolled back.
        foreach(var change in changes)_notifier.Publish(change);return result;
    }

    /// <summary>
    /// Cancelling a batch that is already cancelled returns it unchanged. After the version check,
    /// an applied batch cannot be cancelled.
    /// </summary>
    public PriceBatchDto Cancel(long id,PriceBatchActionRequest r,Principal p,Actor actor)
    { Require(p); return _db.InTransaction((c,t)=>{var b=Load(c,t,id);if(b.State=="cancelled")return Dto(b);EnsureVersion(r.ExpectedVersion,b.Version,"Il lotto prezzi");if(b.State!="draft")throw new ConcurrencyException("Un lotto applicato non può essere annullato come bozza.");var now=Iso.Now(_clock);c.Execute("UPDATE price_batches SET state='cancelled',version=version+1 WHERE id=@id",new{id},t);Audit(c,t,actor with{OperatorId=p.OperatorId},now,"cancel","price_batch",id,null,new{b.Note});return Dto(Load(c,t,id));},false); }
    public byte[] Export(long id,Principal p,string format)
    {
        Require(p); if (format is not ("csv" or "xlsx")) throw new ValidationException("Formato non valido.");
        // The first row is the header. Cents are divided by 100m to give decimal euros, so 1320
        // becomes 13.20. The batch state, basis and increase are repeated on every line.
        return _db.Read(c=>
        { var batch=Load(c,null,id); var rows=new List<IReadOnlyList<object?>>{new object?[]{"Lotto","Stato","Codice","Articolo","IVA %","Prezzo precedente EUR","Prezzo nuovo EUR","Base maggiorazione","Maggiorazione EUR"}};rows.AddRange(c.Query<LineRow>("SELECT * FROM price_batch_lines WHERE batch_id=@id ORDER BY code,product_id",new{id}).Select(x=>(IReadOnlyList<object?>)new object?[]{id,batch.State,x.Code,x.Description,x.VatRate,x.OldGrossCents/100m,x.NewGrossCents/100m,batch.Basis,batch.IncreaseCents/100m}));
          return format=="csv"?TabularExport.Csv(rows):TabularExport.Xlsx(rows); });
    }

    /// <summary>
    /// A missing id becomes NotFoundException rather than null, so callers can use the result
    /// directly.
    /// </summary>
    private static BatchRow Load(IDbConnection c,IDbTransaction? t,long id)=>c.QuerySingleOrDefault<BatchRow>("SELECT * FROM price_batches WHERE id=@id",new{id},t)??throw new NotFoundException("Lotto prezzi non trovato.");
    private static PriceBatchDto Dto(BatchRow r)=>new(r.Id,r.State,r.Basis,r.IncreaseCents,r.Note,r.Query,r.Kind,r.CategoryId,r.Products,r.CreatedAt,r.AppliedAt,r.Version);
    private static PriceBatchLineDto Dto(LineRow r)=>new(r.ProductId,r.Code,r.Description,r.Brand,r.VatCode,r.VatRate,r.OldGrossCents,r.NewGrossCents,r.NewNetCents,r.ProductVersion);
    private sealed class BatchRow { public long Id{get;set;} public string State{get;set;}=""; public string Basis{get;set;}=""; public string Note{get;set;}=""; public string CreatedAt{get;set;}=""; public string RequestHash{get;set;}=""; public long IncreaseCents{get;set;} public string? Query{get;set;} public string? Kind{get;set;} public long? CategoryId{get;set;} public int Products{get;set;} public string? AppliedAt{get;set;} public long Version{get;set;} }
    /// <summary>
    /// VatCode and VatRate are nullable because of the LEFT JOIN in Preview, which rejects products
    /// where they are missing.
    /// </summary>
    private sealed class ProductRow { public long ProductId{get;set;} public string Code{get;set;}=""; public string Description{get;set;}=""; public string? Brand{get;set;} public string? VatCode{get;set;} public double? VatRate{get;set;} public long OldGrossCents{get;set;} public long ProductVersion{get;set;} }
    /// <summary>
    /// These fields are non-nullable because Preview only stores lines whose VAT data has been
    /// checked.
    /// </summary>
    private sealed class LineRow { public long ProductId{get;set;} public string Code{get;set;}=""; public string Description{get;set;}=""; public string VatCode{get;set;}=""; public string? Brand{get;set;} public double VatRate{get;set;} public long OldGrossCents{get;set;} public long NewGrossCents{get;set;} public long NewNetCents{get;set;} public long ProductVersion{get;set;} }
}
