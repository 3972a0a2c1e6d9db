/*
 * Manages bank accounts, their booked movements, bank-file imports and the matching of outgoing
 * movements to administrative payments. Each public method checks the AdminArea permission and
 * then account visibility: shared accounts plus the caller's personal ones. An import takes two
 * calls. Preview parses the file and stores the checked rows as JSON under a new id, and Commit
 * later inserts the selected rows and marks that import completed. Allocate records a payment
 * against a bank outflow inside one transaction and publishes the resulting change only after that
 * transaction returns.
 */
using Dapper; using System.Data; using System.Security.Cryptography; using BelviNex.Core.Contracts; using BelviNex.Core.Domain; using BelviNex.Core.Logic; using BelviNex.Core.Security; using BelviNex.Data.Infrastructure;
namespace BelviNex.Data.Stores;
public sealed class TreasuryStore
{ private readonly SqliteDatabase _db; private readonly IClock _clock; private readonly IChangeNotifier _notifier;
  public TreasuryStore(SqliteDatabase db, IClock clock, IChangeNotifier notifier) { _db=db; _clock=clock; _notifier=notifier; }
  /// <summary>
  /// An account is visible when it has no owner or belongs to the caller, so another operator's
  /// personal account reports "not found" rather than "forbidden". Passing the transaction lets the
  /// check see rows written earlier in the same transaction.
  /// </summary>
  internal static void RequireAccount(IDbConnection c,IDbTransaction? t,long id,Principal p) { p.Require(Permission.AdminArea); if(c.ExecuteScalar<long>("SELECT COUNT(*) FROM treasury_accounts WHERE id=@id AND (owner_id IS NULL OR owner_id=@op)",new{id,op=p.OperatorId},t)==0) throw new NotFoundException("Conto non trovato."); }
  /// <summary>
  /// The balance adds only movements dated on or after the opening date to the opening amount.
  /// Unallocated outflow covers negative movements only and subtracts their non-voided payment
  /// events. For example, a -5000 movement with events of 2000 and 1000, where the 1000 event is
  /// voided, leaves 3000.
  /// </summary>
  public IReadOnlyList<TreasuryAccountDto> Accounts(Principal p) { p.Require(Permission.AdminArea); return _db.Read(c=>c.Query<Account>("SELECT a.*,a.opening_cents+COALESCE((SELECT SUM(amount_cents) FROM treasury_transactions t WHERE t.account_id=a.id AND t.booking_date>=a.opening_date),0) balance_cents,COALESCE((SELECT SUM(-amount_cents-(SELECT COALESCE(SUM(e.amount_cents),0) FROM admin_payment_events e WHERE e.bank_transaction_id=t.id AND NOT EXISTS(SELECT 1 FROM admin_payment_voids v WHERE v.event_id=e.id))) FROM treasury_transactions t WHERE t.account_id=a.id AND t.amount_cents<0),0) unallocated_out_cents FROM treasury_accounts a WHERE owner_id IS NULL OR owner_id=@op ORDER BY a.id",new{op=p.OperatorId}).Select(x=>new TreasuryAccountDto(x.Id,x.Name,x.Purpose,x.OpeningCents,x.OpeningDate,x.BalanceCents,x.UnallocatedOutCents,x.OwnerId!=null,x.RequestId)).ToList()); }
  public TreasuryAccountDto CreateAccount(TreasuryAccountRequest r,Principal p,Actor actor)
  { p.Require(Permission.AdminArea); var name=StoreHelpers.Clean(r.Name)??""; var requestId=StoreHelpers.Clean(r.RequestId);
    // The name must be present and at most 160 characters, and the purpose must be one of the five
    // listed values. All failures are gathered and thrown together.
    new Validator().Require(name,"Nome conto",160).OneOf(r.Purpose,new[]{"operativo","imposte","riserva","personale","altro"},"Destinazione").Must(Iso.IsBusinessDate(r.OpeningDate),"Data saldo iniziale non valida.").ThrowIfInvalid();
    if(requestId!=null&&requestId.Length>120) throw new ValidationException("Identificativo richiesta troppo lungo.");
    // Only "personale" accounts get an owner. Every other purpose creates a shared account that
    // all AdminArea users see.
    long? owner=r.Purpose=="personale"?p.OperatorId:null; var now=Iso.Now(_clock);
    // A repeated request id with identical data returns the existing account without a new insert
    // or audit entry, which makes retries idempotent. The same id with any differing field is
    // rejected.
    var id=_db.InTransaction((c,t)=>{ if(requestId!=null){ var previous=c.QuerySingleOrDefault<Account>("SELECT * FROM treasury_accounts WHERE request_id=@requestId",new{requestId},t); if(previous!=null) { if(previous.Name!=name || previous.Purpose!=r.Purpose || previous.OwnerId!=owner || previous.OpeningCents!=r.OpeningCents || previous.OpeningDate!=r.OpeningDate) throw new ValidationException("Identificativo già utilizzato per un altro conto."); return previous.Id; }} var accountId=c.ExecuteScalar<long>("INSERT INTO treasury_accounts(name,purpose,owner_id,opening_cents,opening_date,request_id,created_at) VALUES(@name,@Purpose,@owner,@OpeningCents,@OpeningDate,@requestId,@now); SELECT last_insert_rowid();",new{name,r.Purpose,owner,r.OpeningCents,r.OpeningDate,requestId,now},t); StoreHelpers.Audit(c,t,actor,now,"create","treasury_account",accountId,null,new{r.Purpose}); return accountId; });
    // The account is re-read through Accounts so the returned DTO carries the computed balances.
    // It is always visible to p, because it is either shared or owned by p.
    return Accounts(p).Single(x=>x.Id==id); }
  /// <summary>
  /// The allocated amount ignores voided events. Newest movements come first, and id breaks ties
  /// within a date.
  /// </summary>
  public IReadOnlyList<TreasuryTransactionDto> Transactions(long accountId,Principal p) => _db.Read(c=>{ RequireAccount(c,null,accountId,p); return c.Query<Tx>("SELECT t.*,(SELECT COALESCE(SUM(amount_cents),0) FROM admin_payment_events e WHERE e.bank_transaction_id=t.id AND NOT EXISTS(SELECT 1 FROM admin_payment_voids v WHERE v.event_id=e.id)) allocated_cents FROM treasury_transactions t WHERE account_id=@accountId ORDER BY booking_date DESC,id DESC",new{accountId}).Select(ToTransactionDto).ToList(); });
  public TreasuryImportPreview Preview(long accountId,Stream stream,string fileName,Principal p)
  { _db.Read(c=>{RequireAccount(c,null,accountId,p);return 0;}); using var ms=new MemoryStream(); stream.CopyTo(ms);
    // The limit is 20*1024*1024 = 20971520 bytes. The position is reset after hashing so the
    // parser reads from the start.
    if(ms.Length>20*1024*1024) throw new ValidationException("File troppo grande: massimo 20 MB."); var hash=Convert.ToHexString(SHA256.HashData(ms.ToArray())).ToLowerInvariant(); ms.Position=0;
    // The same file for the same account returns the stored import, whether it is still a preview
    // or already completed, instead of parsing again. The check is repeated inside the transaction
    // in case two uploads of that file race.
    var old=_db.Read(c=>c.QuerySingleOrDefault<Import>("SELECT * FROM treasury_imports WHERE account_id=@accountId AND sha256=@hash",new{accountId,hash})); if(old!=null) return ToPreview(old);
    var rows=BankFileParser.Parse(ms,fileName).ToList(); var now=Iso.Now(_clock);
    return _db.InTransaction((c,t)=>
    { var already=c.QuerySingleOrDefault<Import>("SELECT * FROM treasury_imports WHERE account_id=@accountId AND sha256=@hash",new{accountId,hash},t); if(already!=null) return ToPreview(already);
      // Rows that failed parsing keep their error. A row whose fingerprint and occurrence already
      // exist is handled by its bank reference. Without a reference it becomes "da_verificare",
      // since it may be a genuine second operation. With a reference and the same date and amount
      // it is "duplicata", with a null error. With a reference but a different date or amount it
      // is "errore".
      for(int i=0;i<rows.Count;i++){ var r=rows[i]; if(r.Status=="errore") continue; var dup=c.QuerySingleOrDefault<Tx>("SELECT * FROM treasury_transactions WHERE account_id=@accountId AND fingerprint=@Fingerprint AND occurrence=@Occurrence",new{accountId,r.Fingerprint,r.Occurrence},t); if(dup!=null) rows[i]=r with{Status=r.BankReference==null?"da_verificare":(dup.AmountCents==r.AmountCents && dup.BookingDate==r.BookingDate?"duplicata":"errore"),Error=r.BankReference==null?"Movimento uguale già presente: può essere un duplicato oppure una seconda operazione. Confermare solo dopo verifica.":(dup.AmountCents!=r.AmountCents || dup.BookingDate!=r.BookingDate?"Riferimento già presente con data/importo differenti.":null)};}
      // Path.GetFileName drops any directory part of the client-supplied name.
      var id=Guid.NewGuid().ToString("N"); c.Execute("INSERT INTO treasury_imports(id,account_id,file_name,sha256,rows_json,created_by,created_at) VALUES(@id,@accountId,@fileName,@hash,@json,@op,@now)",new{id,accountId,fileName=Path.GetFileName(fileName),hash,json=rows.Serialize(),op=p.OperatorId,now},t);
      return new TreasuryImportPreview(id,accountId,Path.GetFileName(fileName),rows,"anteprima");});
  }
  public TreasuryImportPreview Commit(string id,TreasuryImportCommitRequest r,Principal p,Actor actor)
  { var now=Iso.Now(_clock);
    // A completed import returns its stored rows and ignores the new selection, so a repeated
    // commit inserts nothing.
    return _db.InTransaction((c,t)=>{ var im=c.QuerySingleOrDefault<Import>("SELECT * FROM treasury_imports WHERE id=@id",new{id},t)??throw new NotFoundException("Importazione non trovata."); RequireAccount(c,t,im.AccountId,p); if(im.Status=="completato") return ToPreview(im);
      var rows=im.RowsJson.Deserialize<List<TreasuryImportRow>>()??new(); var selected=r.Rows.Distinct().ToHashSet();
      if(selected.Count==0) throw new ValidationException("Seleziona almeno un movimento.");
      // Each selected number must match a parsed row number.
      if(selected.Except(rows.Select(x=>x.Row)).Any()) throw new ValidationException("Selezione non valida.");
      for(int i=0;i<rows.Count;i++){var x=rows[i]; if(!selected.Contains(x.Row)) continue;
        // Throwing here rolls back the whole transaction, so a single bad selection imports
        // nothing.
        if(x.Status is "errore" or "duplicata") throw new ValidationException($"La riga {x.Row} non può essere importata.");
        if(x.Status=="da_verificare" && !r.ConfirmAmbiguous) throw new ValidationException("Verifica esplicitamente i movimenti uguali prima di importarli.");
        // Duplicates are checked again because other imports may have committed after the preview
        // was built.
        bool duplicate=c.ExecuteScalar<long>("SELECT COUNT(*) FROM treasury_transactions WHERE account_id=@account AND fingerprint=@Fingerprint AND occurrence=@Occurrence",new{account=im.AccountId,x.Fingerprint,x.Occurrence},t)>0; var occurrence=x.Occurrence;
        // A confirmed duplicate without a bank reference gets the next free occurrence. For
        // example, if occurrences 1 and 2 exist, it is stored as 3, so its fingerprint and
        // occurrence pair is new.
        if(duplicate){ if(x.BankReference!=null) throw new ValidationException("Un riferimento è stato importato nel frattempo. Ricarica l'anteprima."); if(!r.ConfirmAmbiguous) throw new ValidationException("Movimento già presente: verificare il possibile duplicato."); occurrence=c.ExecuteScalar<int>("SELECT COALESCE(MAX(occurrence),0)+1 FROM treasury_transactions WHERE account_id=@account AND fingerprint=@Fingerprint",new{account=im.AccountId,x.Fingerprint},t);} c.Execute("INSERT INTO treasury_transactions(account_id,booking_date,value_date,description,amount_cents,bank_reference,fingerprint,occurrence,import_id,source_row,created_at) VALUES(@account,@BookingDate,@ValueDate,@Description,@AmountCents,@BankReference,@Fingerprint,@occurrence,@id,@Row,@now)",new{account=im.AccountId,x.BookingDate,x.ValueDate,x.Description,x.AmountCents,x.BankReference,x.Fingerprint,occurrence,id,x.Row,now},t); rows[i]=x with{Status="importata",Error=null};}
      // Imported rows are saved as "importata", while unselected rows keep their preview status.
      // The audit count is the number of selected rows.
      c.Execute("UPDATE treasury_imports SET status='completato',rows_json=@json WHERE id=@id",new{id,json=rows.Serialize()},t); StoreHelpers.Audit(c,t,actor,now,"import","treasury_account",im.AccountId,null,new{id,count=selected.Count}); return new TreasuryImportPreview(id,im.AccountId,im.FileName,rows,"completato");});
  }
  public AdminPaymentDto Allocate(long transactionId,TreasuryAllocationRequest r,Principal p,Actor actor)
  { var now=Iso.Now(_clock);
    // Both owners must match, so a personal movement can only pay a personal payment and a shared
    // movement a shared one. A request id that was already used skips the residual check and
    // leaves the replay to PayInTransaction. Otherwise the amount must be positive and within the
    // remainder: for a -10000 movement with 4000 already allocated, up to 6000 is allowed.
    var result=_db.InTransaction((c,t)=>{ var tx=c.QuerySingleOrDefault<Tx>("SELECT * FROM treasury_transactions WHERE id=@transactionId",new{transactionId},t)??throw new NotFoundException("Movimento non trovato."); RequireAccount(c,t,tx.AccountId,p); var payment=AdminStore.RequirePayment(c,t,r.PaymentId,p); var accountOwner=c.ExecuteScalar<long?>("SELECT owner_id FROM treasury_accounts WHERE id=@id",new{id=tx.AccountId},t); if(accountOwner!=payment.OwnerId) throw new ValidationException("Le operazioni personali e aziendali devono restare separate."); if(tx.AmountCents>=0) throw new ValidationException("La scadenza può essere abbinata a un'uscita bancaria."); bool retry=c.ExecuteScalar<long>("SELECT COUNT(*) FROM admin_payment_events WHERE request_id=@RequestId",r,t)>0; if(!retry){ var already=c.ExecuteScalar<long>("SELECT COALESCE(SUM(amount_cents),0) FROM admin_payment_events WHERE bank_transaction_id=@transactionId AND NOT EXISTS(SELECT 1 FROM admin_payment_voids v WHERE v.event_id=admin_payment_events.id)",new{transactionId},t); if(r.AmountCents<=0||r.AmountCents>-tx.AmountCents-already) throw new ValidationException("L'abbinamento supera il residuo del movimento bancario.");}
      // The payment is dated on the movement's booking date and carries the expected version and
      // request id. The change record is written in the same transaction as the payment.
      var updated=AdminStore.PayInTransaction(c,t,r.PaymentId,new AdminPaymentPayRequest(r.AmountCents,tx.BookingDate,r.Note,r.ExpectedVersion,r.RequestId),p,now,transactionId); StoreHelpers.Audit(c,t,actor,now,"allocate","admin_payment",r.PaymentId,null,new{transactionId,r.AmountCents}); return(updated,StoreHelpers.Change(c,t,now,"admin_payment",r.PaymentId,"update"));});
    // The change is published only when the transaction returns without throwing, so a failed
    // allocation publishes nothing.
    _notifier.Publish(result.Item2); return result.Item1; }
  private static TreasuryTransactionDto ToTransactionDto(Tx x)=>new(x.Id,x.AccountId,x.BookingDate,x.ValueDate,x.Description,x.AmountCents,x.BankReference,x.AllocatedCents,x.ImportId,x.SourceRow);
  /// <summary>
  /// A stored JSON value that deserializes to null yields an empty row list.
  /// </summary>
  private static TreasuryImportPreview ToPreview(Import x)=>new(x.Id,x.AccountId,x.FileName,x.RowsJson.Deserialize<List<TreasuryImportRow>>()??new(),x.Status);
  /// <summary>
  /// These are private row shapes for query results. BalanceCents and UnallocatedOutCents are
  /// filled only by the Accounts query, and AllocatedCents only by the Transactions query; other
  /// queries leave them at 0.
  /// </summary>
  private sealed class Account{public long Id{get;set;}public string Name{get;set;}="";public string Purpose{get;set;}="";public long? OwnerId{get;set;}public long OpeningCents{get;set;}public string OpeningDate{get;set;}="";public string? RequestId{get;set;}public long BalanceCents{get;set;} public long UnallocatedOutCents{get;set;}}private sealed class Tx{public long Id{get;set;}public long AccountId{get;set;}public string BookingDate{get;set;}="";public string? ValueDate{get;set;}public string Description{get;set;}="";public long AmountCents{get;set;}public string? BankReference{get;set;}public long AllocatedCents{get;set;}public string? ImportId{get;set;}public int? SourceRow{get;set;}}private sealed class Import{public string Id{get;set;}="";public long AccountId{get;set;}public string FileName{get;set;}="";public string RowsJson{get;set;}="[]";public string Status{get;set;}="";}
}
