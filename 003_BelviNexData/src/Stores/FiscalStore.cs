/*
 * Tracks how each sale is sent for fiscal printing, kept in one fiscal_dispatches row per sale and
 * mirrored in the sale's fiscal_status. Begin reserves a dispatch and moves the sale to in_coda.
 * Result records the terminal's outcome as inviato or errore. Reconcile alone confirms the sale as
 * stampato with a document number. Each public method runs its private overload inside one
 * database transaction, so the dispatch row, the sale update and the audit entry are written
 * together.
 */
using System;
using System.Data;
using Dapper;
using BelviNex.Data.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
namespace BelviNex.Data.Stores;
public sealed class FiscalStore
{
    private SqliteDatabase _db; private IClock _clock;
    public FiscalStore(SqliteDatabase db, IClock clock) { _db = db; _clock = clock; }
    /// <summary>
    /// Maps one fiscal_dispatches row; SaleId is the key that Reconcile's ON CONFLICT relies on.
    /// </summary>
    public sealed class Row { public long SaleId { get; set; } public long? TerminalId { get; set; } public string DispatchKey { get; set; } = ""; public string Status { get; set; } = ""; public string? Reference { get; set; } public string? Note { get; set; } public string UpdatedAt { get; set; } = ""; }
    /// <summary>
    /// The send flag tells the caller whether to transmit; a freshly reserved dispatch in Begin
    /// returns true, rows echoed back from the table get false.
    /// </summary>
    private static FiscalDispatchDto ToDto(Row x, bool send = false) => new(x.SaleId, x.DispatchKey, x.Status, x.Reference, x.Note, x.UpdatedAt, send);
    public FiscalDispatchDto Begin(long id, Principal p, Actor actor) => _db.InTransaction((c,t)=>Begin(c,t,id,p,actor), false);
    /// <summary>
    /// Repeated calls are idempotent: an existing dispatch is returned with send=false before the
    /// stampato check, so a retry never creates a second reservation. Active jobs in fiscal_jobs
    /// block a new reservation so a sale cannot also go through the central channel. The new random
    /// key must be echoed back to Result.
    /// </summary>
    private FiscalDispatchDto Begin(IDbConnection c, IDbTransaction t, long id, Principal p, Actor actor){ p.Require(Permission.SalesCreate); var s=c.QuerySingleOrDefault<Sale>("SELECT * FROM sales WHERE id=@id",new{id},t)??throw new NotFoundException("Vendita non trovata."); p.RequireSite(s.SiteCode); if(s.DocumentType=="registrazione_interna" || s.Status!="completata") throw new ValidationException("Questa operazione non può essere fiscalizzata."); var existing=c.QuerySingleOrDefault<Row>("SELECT * FROM fiscal_dispatches WHERE sale_id=@id",new{id},t); if(existing!=null) return ToDto(existing); if(s.FiscalStatus=="stampato") throw new ValidationException("Documento già fiscalizzato."); if(c.ExecuteScalar<long>("SELECT COUNT(*) FROM fiscal_jobs WHERE sale_id=@id AND status IN ('printing','printed','uncertain','queued','pending')",new{id},t)>0) throw new ConcurrencyException("Invio già presente nel canale fiscale centrale: verificare l'esito prima di continuare.",null); var now=Iso.Now(_clock); var k=Guid.NewGuid().ToString("N"); c.Execute("INSERT INTO fiscal_dispatches(sale_id,terminal_id,operator_id,dispatch_key,status,created_at,updated_at) VALUES(@id,@term,@op,@key,'riservato',@now,@now)",new{id,term=actor.TerminalId,op=p.OperatorId,key=k,now},t); c.Execute("UPDATE sales SET fiscal_status='in_coda',updated_at=@now WHERE id=@id",new{id,now},t); StoreHelpers.Audit(c,t,actor,now,"reserve","fiscal",id,null,new{dispatchKey=k}); return new(id,k,"riservato",null,null,now,true); }
    public FiscalDispatchDto Result(long id, FiscalResultRequest request, Principal p, Actor actor) => _db.InTransaction((c,t)=>Result(c,t,id,request,p,actor), false);
    /// <summary>
    /// Only the terminal that reserved the dispatch, presenting its key, may report an outcome.
    /// Confirmation is refused here and left to Reconcile. Once the row is confermato or rifiutato
    /// it is returned unchanged. incerto maps the sale to inviato just like inviato, and rifiutato
    /// maps it to errore. The audit receives the prior row and the request.
    /// </summary>
    private FiscalDispatchDto Result(IDbConnection c, IDbTransaction t, long id, FiscalResultRequest request, Principal p, Actor actor)
    { p.Require(Permission.SalesCreate); var s=c.QuerySingleOrDefault<Sale>("SELECT * FROM sales WHERE id=@id",new{id},t)??throw new NotFoundException("Vendita non trovata."); p.RequireSite(s.SiteCode); var d=c.QuerySingleOrDefault<Row>("SELECT * FROM fiscal_dispatches WHERE sale_id=@id",new{id},t)??throw new NotFoundException("Invio non trovato."); if(d.DispatchKey!=request.DispatchKey || d.TerminalId!=actor.TerminalId) throw new ForbiddenException("L'invio appartiene a un'altra postazione."); if(request.Status is not("inviato" or "incerto" or "rifiutato")) throw new ValidationException("Esito di invio non valido. La conferma richiede riconciliazione con documento."); if(d.Status is "confermato" or "rifiutato") return ToDto(d); var now=Iso.Now(_clock); c.Execute("UPDATE fiscal_dispatches SET status=@Status,reference=@Reference,note=@Note,updated_at=@now WHERE sale_id=@id",new{id,request.Status,Reference=StoreHelpers.Clean(request.Reference),Note=StoreHelpers.Clean(request.Note),now},t); c.Execute("UPDATE sales SET fiscal_status=@status,updated_at=@now WHERE id=@id",new{id,status=request.Status=="rifiutato"?"errore":"inviato",now},t); StoreHelpers.Audit(c,t,actor,now,"result","fiscal",id,d,request); return ToDto(c.QuerySingle<Row>("SELECT * FROM fiscal_dispatches WHERE sale_id=@id",new{id},t)); }
    public FiscalDispatchDto Reconcile(long id, FiscalReconcileRequest request, Principal p, Actor actor) => _db.InTransaction((c,t)=>Reconcile(c,t,id,request,p,actor), false);
    /// <summary>
    /// Both reference and note are required. The sale's status is not checked, only that it is not
    /// an internal registration. Unlike Begin, a printed central job does not block here. A sale
    /// already stampato may be reconciled again only with the same trimmed number. The upsert keeps
    /// the original terminal and dispatch key when a row exists and overwrites status, reference
    /// and note; the fresh key is used only on insert. Only this path increments the sale's
    /// version.
    /// </summary>
    private FiscalDispatchDto Reconcile(IDbConnection c, IDbTransaction t, long id, FiscalReconcileRequest request, Principal p, Actor actor){ p.Require(Permission.SalesCreate); new Validator().Require(request.Reference,"Numero documento",160).Require(request.Note,"Verifica effettuata",1000).ThrowIfInvalid(); var s=c.QuerySingleOrDefault<Sale>("SELECT * FROM sales WHERE id=@id",new{id},t)??throw new NotFoundException("Vendita non trovata."); p.RequireSite(s.SiteCode); if(s.DocumentType=="registrazione_interna") throw new ValidationException("SCA non fiscalizzabile."); if(c.ExecuteScalar<long>("SELECT COUNT(*) FROM fiscal_jobs WHERE sale_id=@id AND status IN ('printing','uncertain','queued','pending')",new{id},t)>0) throw new ConcurrencyException("Invio del canale fiscale centrale: verifica e riconcilia dal relativo registro.",null); if(s.FiscalStatus=="stampato" && s.FiscalReference!=request.Reference.Trim()) throw new ValidationException("Documento già confermato con un altro numero."); var now=Iso.Now(_clock); c.Execute("INSERT INTO fiscal_dispatches(sale_id,terminal_id,operator_id,dispatch_key,status,reference,note,created_at,updated_at) VALUES(@id,@term,@op,@key,'confermato',@reference,@note,@now,@now) ON CONFLICT(sale_id) DO UPDATE SET status='confermato',reference=excluded.reference,note=excluded.note,updated_at=excluded.updated_at",new{id,term=actor.TerminalId,op=p.OperatorId,key=Guid.NewGuid().ToString("N"),reference=request.Reference.Trim(),note=request.Note.Trim(),now},t); c.Execute("UPDATE sales SET fiscal_status='stampato',fiscal_reference=@reference,updated_at=@now,version=version+1 WHERE id=@id",new{id,reference=request.Reference.Trim(),now},t); StoreHelpers.Audit(c,t,actor,now,"reconcile","fiscal",id,null,request); return ToDto(c.QuerySingle<Row>("SELECT * FROM fiscal_dispatches WHERE sale_id=@id",new{id},t)); }
}
