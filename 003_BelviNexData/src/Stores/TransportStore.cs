/*
 * Moves stock items or repair devices between sites in two steps: Start opens an in-transit
 * transport at the origin, and Receive closes it at the destination. Each step runs inside one
 * database transaction. The transaction checks the request, writes the transport row, adjusts
 * stock or repair records, and writes audit and change entries. It then rereads the row through
 * the shared Select, so the returned DTO carries the joined description. The change event is
 * published only after the transaction returns, and a repeated request yields the stored transport
 * with no event.
 */
using System.Data;
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
namespace BelviNex.Data.Stores;
public sealed class TransportStore{SqliteDatabase _db;IClock _clock;IChangeNotifier _notifier;
/// <summary>
/// The description depends on kind: 'riparazione' builds brand, model and repair number from
/// repairs, and any other kind takes the product description. COALESCE makes a missing brand
/// produce a leading space rather than NULL, and a missing referenced row gives NULL, which D turns
/// into "".
/// </summary>
const string Select="SELECT t.*,CASE t.kind WHEN 'riparazione' THEN (SELECT COALESCE(brand,'')||' '||COALESCE(model,'')||' · riparazione '||number FROM repairs WHERE id=t.ref_id) ELSE (SELECT description FROM products WHERE id=t.ref_id) END description FROM transports t";
public TransportStore(SqliteDatabase db,IClock clock,IChangeNotifier notifier){_db=db;_clock=clock;_notifier=notifier;}
/// <summary>
/// Non-admin callers see only transports whose origin or destination is their own site, newest id
/// first.
/// </summary>
public IReadOnlyList<TransportDto> List(Principal p)=>_db.Read(c=>c.Query<Row>(Select+" WHERE (@admin=1 OR t.from_site=@site OR t.to_site=@site) ORDER BY t.id DESC",new{admin=p.IsAdmin?1:0,site=p.SiteCode}).Select(D).ToList());
public TransportDto Start(TransportCreateRequest r,Principal p,Actor actor){
// The required permission follows the requested kind, and the caller must be allowed at the origin
// site, since goods leave from there.
p.Require(r.Kind=="riparazione"?Permission.RepairsEdit:Permission.StockTransfer);p.RequireSite(r.FromSite);
new Validator().OneOf(r.Kind,new[]{"riparazione","articolo"},"Tipo").OneOf(r.FromSite,SiteCodes.All,"Partenza").OneOf(r.ToSite,SiteCodes.All,"Destinazione").Must(double.IsFinite(r.Quantity),"Quantità non valida.").Must(r.FromSite!=r.ToSite,"Le sedi devono essere diverse.").Positive(r.Quantity,"Quantità").Require(r.RequestId,"Identificativo",80).ThrowIfInvalid();
// now is read once so the transport, stock movement, event, audit and change rows all share one
// timestamp.
var now=Iso.Now(_clock);(TransportDto dto,ChangeEvent change)=_db.InTransaction(delegate(IDbConnection c,IDbTransaction t){
// A reused RequestId is idempotent only when every field matches. For example, a retry with
// quantity 2 against a stored 2 returns the stored transport with a null event, so nothing is
// published, while a retry with 3 throws.
var existing=c.QuerySingleOrDefault<Row>(Select+" WHERE t.request_id=@RequestId",r,t);if (existing is not null){if(existing.Kind!=r.Kind||existing.RefId!=r.RefId||existing.FromSite!=r.FromSite||existing.ToSite!=r.ToSite||existing.Quantity!=r.Quantity||existing.SerialUnitId!=r.SerialUnitId||existing.Note!=r.Note)throw new ValidationException("Identificativo trasporto già usato.");return(D(existing),(ChangeEvent?)null);}
// A repair transport carries exactly one device and no serial unit. The repair must be at the
// origin site and not closed, it must have no 'prenotato' parts, and no other 'in_transito'
// transport may exist for it. The product branch requires an active, stock-managed product with
// enough free quantity (quantity minus reserved). Serial-tracked products need exactly one
// 'disponibile' unit at the origin.
if(r.Kind=="riparazione"){if(r.Quantity!=1||r.SerialUnitId is not null)throw new ValidationException("Un trasporto riparazione contiene un solo dispositivo.");var repair=(c.QuerySingleOrDefault<Repair>("SELECT * FROM repairs WHERE id=@id",new{id=r.RefId},t)) ?? throw new NotFoundException("Riparazione non trovata.");if (repair.CustodySite!=r.FromSite||RepairStatus.IsClosed(repair.Status))throw new ValidationException("Riparazione non disponibile nella sede di partenza.");if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM repair_parts WHERE repair_id=@id AND status='prenotato'",new{id=r.RefId},t)>0)throw new ValidationException("Gestisci prima i ricambi prenotati nella sede di partenza: consumali o rimuovi la prenotazione.");if (c.ExecuteScalar<long>("SELECT COUNT(*) FROM transports WHERE kind='riparazione' AND ref_id=@id AND status='in_transito'",new{id=r.RefId},t)>0)throw new ValidationException("Dispositivo già in transito.");}
else {var prod=c.QuerySingleOrDefault<Product>("SELECT * FROM products WHERE id=@id",new{id=r.RefId},t) ?? throw new NotFoundException("Articolo non trovato.");if(!prod.Active)throw new ValidationException("Articolo disattivato.");if(r.SerialUnitId is not null&&r.Quantity!=1)throw new ValidationException("Un IMEI/seriale corrisponde a un pezzo.");if(!prod.ManageStock)throw new ValidationException("Articolo senza gestione magazzino.");var available=c.ExecuteScalar<double>("SELECT COALESCE(SUM(quantity-reserved),0) FROM stock_levels WHERE product_id=@id AND site_code=@site",new{id=r.RefId,site=r.FromSite},t);if(r.Quantity>available)throw new ValidationException("Disponibilità libera insufficiente: alcuni pezzi potrebbero essere prenotati.");if(prod.SerialTracked&&(r.SerialUnitId is null||r.Quantity!=1))throw new ValidationException("Seleziona un solo IMEI/seriale.");if(r.SerialUnitId is not null&&c.ExecuteScalar<long>("SELECT COUNT(*) FROM serial_units WHERE id=@serial AND product_id=@id AND site_code=@site AND status='disponibile'",new{serial=r.SerialUnitId.Value,id=r.RefId,site=r.FromSite},t)!=1)throw new ValidationException("Unità non disponibile nella sede.");}
// last_insert_rowid() runs in the same command and transaction, so it returns this transport's id.
long id=c.ExecuteScalar<long>("INSERT INTO transports(kind,ref_id,from_site,to_site,quantity,serial_unit_id,status,note,created_by,request_id,created_at) VALUES(@Kind,@RefId,@FromSite,@ToSite,@Quantity,@SerialUnitId,'in_transito',@Note,@op,@RequestId,@now); SELECT last_insert_rowid();",new{r.Kind,r.RefId,r.FromSite,r.ToSite,r.Quantity,r.SerialUnitId,r.Note,op=p.OperatorId,r.RequestId,now},t);
// Stock leaves the origin now as a negative movement, so goods in transit count at neither site
// until Receive. The serial unit is marked 'trasferito' meanwhile. A repair only gets a history
// event here.
if (r.Kind=="articolo"){StockStore.ApplyMovement(c,t,now,actor,r.RefId,r.FromSite,"trasferimento_uscita",-r.Quantity,"Trasporto in partenza","transport",id,null,r.ToSite);if(r.SerialUnitId is not null)c.Execute("UPDATE serial_units SET status='trasferito',updated_at=@now,version=version+1 WHERE id=@serial",new{serial=r.SerialUnitId.Value,now},t);}
else c.Execute("INSERT INTO repair_events(repair_id,at,operator_id,terminal_id,kind,note) VALUES(@id,@now,@op,@term,'trasporto',@note)",new{id=r.RefId,now,op=p.OperatorId,term=actor.TerminalId,note="In transito verso "+r.ToSite},t);
// The change event is tied to the origin site.
StoreHelpers.Audit(c,t,actor,now,"start","transport",id,after:r);ChangeEvent ev=StoreHelpers.Change(c,t,now,"transport",id,"start",r.FromSite);
// The reread row is returned instead of r so the DTO includes the joined description and stored
// defaults.
var rd=c.QuerySingle<Row>(Select+" WHERE t.id=@id",new{id},t);return(D(rd),ev);},false);if(change is not null)_notifier.Publish(change);return dto;}
public TransportDto Receive(long id,TransportReceiveRequest r,Principal p,Actor actor){(TransportDto dto,ChangeEvent change)=_db.InTransaction(delegate(IDbConnection c,IDbTransaction t){
// The transport is loaded before any check because permission and site come from its stored kind
// and destination. An already 'ricevuto' transport returns unchanged before the version check, so
// a retried receipt does not fail on a stale version.
var x=c.QuerySingleOrDefault<Row>(Select+" WHERE t.id=@id",new{id},t) ?? throw new NotFoundException("Trasporto non trovato.");p.Require(x.Kind=="riparazione"?Permission.RepairsEdit:Permission.StockTransfer);p.RequireSite(x.ToSite);new Validator().Require(r.RequestId,"Identificativo ricezione",80).ThrowIfInvalid();if(x.Status=="ricevuto")return(D(x),(ChangeEvent?)null);if(x.Status!="in_transito")throw new ValidationException("Il trasporto non è in transito.");StoreHelpers.EnsureVersion(r.ExpectedVersion,x.Version,"Il trasporto");var now=Iso.Now(_clock);ChangeEvent ev;
// Stock enters the destination as a positive movement, and the serial unit becomes 'disponibile'
// at the destination. For repairs, COALESCE sets origin_site_code only once, and current_site_code
// moves to the destination.
if (x.Kind=="articolo"){StockStore.ApplyMovement(c,t,now,actor,x.RefId,x.ToSite,"trasferimento_entrata",x.Quantity,"Trasporto ricevuto","transport",id,null,x.FromSite);if(x.SerialUnitId is not null)c.Execute("UPDATE serial_units SET status='disponibile',site_code=@site,updated_at=@now,version=version+1 WHERE id=@serial",new{serial=x.SerialUnitId.Value,site=x.ToSite,now},t);}
else {c.Execute("UPDATE repairs SET origin_site_code=COALESCE(origin_site_code,site_code),current_site_code=@site,updated_at=@now,version=version+1 WHERE id=@repair",new{repair=x.RefId,site=x.ToSite,now},t);c.Execute("INSERT INTO repair_events(repair_id,at,operator_id,terminal_id,kind,note) VALUES(@repair,@now,@op,@term,'trasporto',@note)",new{repair=x.RefId,now,op=p.OperatorId,term=actor.TerminalId,note="Ricevuto da "+x.FromSite},t);}
// The version is incremented, so a later Receive holding the old version fails the check if the
// status ever allows it.
c.Execute("UPDATE transports SET status='ricevuto',received_by=@op,received_at=@now,receipt_request_id=@RequestId,version=version+1 WHERE id=@id",new{id,op=p.OperatorId,now,r.RequestId},t);
// The change event is tied to the destination site.
StoreHelpers.Audit(c,t,actor,now,"receive","transport",id,after:r);ev=StoreHelpers.Change(c,t,now,"transport",id,"receive",x.ToSite);
var rd=c.QuerySingle<Row>(Select+" WHERE t.id=@id",new{id},t);return(D(rd),ev);},false);if(change is not null)_notifier.Publish(change);return dto;}
/// <summary>
/// Row mirrors the Select columns for Dapper mapping, and D copies it into the DTO, replacing a
/// null description with "".
/// </summary>
static TransportDto D(Row x)=>new(x.Id,x.Kind,x.RefId,x.Description??"",x.FromSite,x.ToSite,x.Quantity,x.SerialUnitId,x.Status,x.Note,x.CreatedAt,x.ReceivedAt,x.Version);private sealed class Row{public long Id{get;set;} public string Kind{get;set;}="";public long RefId{get;set;} public string? Description{get;set;} public string FromSite{get;set;}="";public string ToSite{get;set;}="";public string Status{get;set;}="";public string CreatedAt{get;set;}="";public double Quantity{get;set;}public long? SerialUnitId{get;set;}public string? Note{get;set;}public string? ReceivedAt{get;set;} public long Version{get;set;}}
}
