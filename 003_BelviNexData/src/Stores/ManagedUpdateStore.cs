/*
 * Manages the admin-controlled distribution of update packages to terminals. An administrator
 * registers a release by version, hash and size, then assigns it to approved terminals as a client
 * or server update, and can withdraw it. Each terminal holds at most one row in update_targets,
 * keyed by terminal_id. A terminal polls ForTerminal for its pending release and calls Report to
 * move that row through download and install states. Admin operations check permissions through
 * RequireAdmin, and each write runs in a transaction, with audit entries for register, assign and
 * withdraw.
 */
using Dapper;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Data.Stores;

public sealed class ManagedUpdateStore(SqliteDatabase db,IClock clock)
{
 /// <summary>
 /// Upper bound on the declared package size accepted by Register, equal to 250 × 1024 × 1024
 /// bytes.
 /// </summary>
 public const long MaximumBytes=262_144_000;
 const string ReleaseSelect="SELECT id,version,sha256,size_bytes,notes,minimum_server_version,active,created_at FROM update_releases";
 /// <summary>
 /// Two checks apply: holding the AdminArea permission is not enough, and the principal must also
 /// be an administrator.
 /// </summary>
 public static void RequireAdmin(Principal p){p.Require(Permission.AdminArea);if(!p.IsAdmin)throw new ForbiddenException("Distribuzione riservata all'amministratore.");}
 public static Version ParseVersion(string value){if(!Version.TryParse(value,out var v)||v.Major<0||v.Minor<0||v.Build<0)throw new ValidationException("Versione numerica richiesta (es. 0.1.0.59).");return v;}
 public IReadOnlyList<ManagedUpdateReleaseDto> List(Principal p){RequireAdmin(p);return db.Read(c=>c.Query<ReleaseRow>(ReleaseSelect+" ORDER BY id DESC").Select(Dto).ToArray());}
 /// <summary>
 /// The inner join drops any target whose terminal row is absent, and the result is ordered by
 /// terminal name rather than by release.
 /// </summary>
 public IReadOnlyList<ManagedUpdateTargetDto> Targets(Principal p){RequireAdmin(p);return db.Read(c=>c.Query<TargetRow>("SELECT u.*,t.name terminal_name,t.site_code FROM update_targets u JOIN terminals t ON t.id=u.terminal_id ORDER BY t.name").Select(r=>new ManagedUpdateTargetDto(r.ReleaseId,r.TerminalId,r.TerminalName,r.SiteCode,r.Component,r.State,r.InstalledVersion,r.Detail,r.UpdatedAt)).ToArray());}
 /// <summary>
 /// Idempotent by version: registering the same version again with identical metadata returns the
 /// stored release without a new insert or audit entry.
 /// </summary>
 public ManagedUpdateReleaseDto Register(string version,string sha,long size,string notes,string minimum,Principal p,Actor actor)
 {
  RequireAdmin(p);ParseVersion(version);ParseVersion(minimum);
  // The hash must be exactly 64 hex characters, the size must be between 8 and MaximumBytes, and
  // the notes must be non-blank and at most 4000 characters.
  if(sha.Length!=64 || !sha.All(Uri.IsHexDigit) || size<8 || size>MaximumBytes || string.IsNullOrWhiteSpace(notes) || notes.Length>4000)throw new ValidationException("Metadati del pacchetto non validi.");
  // The hash is lowercased only after validation, so a repeat registration in uppercase still
  // matches the stored value.
  sha=sha.ToLowerInvariant();
  return db.InTransaction((c,t)=>{
   var existing=c.QuerySingleOrDefault<ReleaseRow>(ReleaseSelect+" WHERE version=@version",new{version},t);
   if(existing!=null){if(existing.Sha256!=sha || existing.SizeBytes!=size || existing.MinimumServerVersion!=minimum || existing.Notes!=notes)throw new ConcurrencyException("Questa versione identifica già un pacchetto diverso.");return Dto(existing);}
   var now=Iso.Now(clock);
   var id=c.ExecuteScalar<long>("INSERT INTO update_releases(version,sha256,size_bytes,notes,minimum_server_version,created_at,operator_id) VALUES(@version,@sha,@size,@notes,@minimum,@now,@op); SELECT last_insert_rowid();",new{version,sha,size,notes,minimum,now,op=p.OperatorId},t);
   StoreHelpers.Audit(c,t,actor,now,"register","update_release",id,null,new{version,sha,size});
   return Dto(c.QuerySingle<ReleaseRow>(ReleaseSelect+" WHERE id=@id",new{id},t));
  },false);
 }
 public void Assign(long id,UpdateRolloutRequest r,Principal p,Actor actor)
 {
  RequireAdmin(p);if(r.Component is not("client" or "server") || r.TerminalIds.Count==0)throw new ValidationException("Scegliere componente e postazioni.");
  db.InTransaction((c,t)=>{
   var rel=c.QuerySingleOrDefault<ReleaseRow>(ReleaseSelect+" WHERE id=@id",new{id},t)??throw new NotFoundException("Rilascio non trovato.");
   if(!rel.Active)throw new ValidationException("Rilascio ritirato.");
   // Distinct stops a duplicated terminal id from being processed twice in the same request.
   foreach(var terminalId in r.TerminalIds.Distinct()){
    var terminalApproved=c.ExecuteScalar<int>("SELECT COUNT(*) FROM terminals WHERE id=@terminal AND status='approved'",new{terminal=terminalId},t)==1;if(!terminalApproved)throw new ValidationException("Postazione non approvata.");
    // An unfinished signed update blocks this channel for the terminal; for a server assignment,
    // one with a null terminal_id blocks it as well.
    var queuedSigned=c.ExecuteScalar<long>("SELECT COUNT(*) FROM signed_update_targets WHERE state NOT IN ('installed','failed','cancelled') AND (terminal_id=@terminal OR (@component='server' AND terminal_id IS NULL))",new{terminal=terminalId,component=r.Component},t);if(queuedSigned>0)throw new ConcurrencyException("Aggiornamento firmato già assegnato: completarlo o annullarlo prima di usare il canale precedente.");
    var existing=c.QuerySingleOrDefault<TargetRow>("SELECT * FROM update_targets WHERE terminal_id=@terminal",new{terminal=terminalId},t);
    // Reassigning while an install is in progress is refused, but repeating the same release and
    // component passes and leaves the installing row untouched.
    if(existing?.State=="installing" && (existing.ReleaseId!=id || existing.Component!=r.Component))throw new ConcurrencyException("Una postazione sta già installando: attendere l'esito.");
    // Idempotent retry: an unchanged assignment keeps its current state;
    // only a failed attempt is queued again.
    if(existing is null || existing.ReleaseId!=id || existing.Component!=r.Component || existing.State=="failed")c.Execute(@"INSERT INTO update_targets(terminal_id,release_id,component,state,updated_at) VALUES(@terminal,@id,@component,'available',@now)
ON CONFLICT(terminal_id) DO UPDATE SET release_id=@id,component=@component,state='available',detail=NULL,updated_at=@now",new{terminal=terminalId,id,component=r.Component,now=Iso.Now(clock)},t);
   }
   // A single audit entry records the whole request, written after every terminal has passed its
   // checks.
   StoreHelpers.Audit(c,t,actor,Iso.Now(clock),"assign","update_release",id,null,r);
  });
 }
 /// <summary>
 /// Targets already installing or installed keep their state, so a running install can still report
 /// its outcome through Report.
 /// </summary>
 public void Withdraw(long id,Principal p,Actor actor){RequireAdmin(p);db.InTransaction((c,t)=>{if(c.Execute("UPDATE update_releases SET active=0 WHERE id=@id",new{id},t)==0)throw new NotFoundException("Rilascio non trovato.");c.Execute("UPDATE update_targets SET state='withdrawn',updated_at=@now WHERE release_id=@id AND state NOT IN ('installing','installed')",new{id,now=Iso.Now(clock)},t);StoreHelpers.Audit(c,t,actor,Iso.Now(clock),"withdraw","update_release",id,null,null);});}
 /// <summary>
 /// Returns null when nothing is pending for this terminal and component. No principal check is
 /// made, since the terminal itself is the caller.
 /// </summary>
 public (ManagedUpdateReleaseDto Release,string Component)? ForTerminal(long terminalId,string component,string serverVersion)
 {
  if(component is not("client" or "server"))throw new ValidationException("Componente non valido.");
  return db.Read<(ManagedUpdateReleaseDto Release,string Component)?>(c=>{
   var row=c.QuerySingleOrDefault<ReleaseRow>(@"SELECT r.* FROM update_releases r JOIN update_targets u ON u.release_id=r.id
WHERE u.terminal_id=@terminalId AND u.component=@component AND r.active=1 AND u.state NOT IN ('withdrawn','installed','failed')",new{terminalId,component});
   if(row==null)return null;
   if(component=="client" && ParseVersion(serverVersion.Split('-')[0].Split('+')[0])<ParseVersion(row.MinimumServerVersion))return null;
   return (Dto(row),component);
  });
 }
 public void Report(long terminalId,ManagedUpdateReportRequest r)
 {
  if(r.State is not("downloading" or "ready" or "busy" or "installing" or "installed" or "failed") || (r.Detail?.Length??0)>500)throw new ValidationException("Stato aggiornamento non valido.");
  db.InTransaction((c,t)=>{
   // The row must match both the terminal and the reported release; a report for any other release
   // is refused.
   var target=c.QuerySingleOrDefault<TargetRow>("SELECT * FROM update_targets WHERE terminal_id=@terminalId AND release_id=@id",new{terminalId,id=r.ReleaseId},t)??throw new ForbiddenException("Rilascio non assegnato alla postazione.");
   // On a withdrawn release, only an install already in progress may finish, as installed or
   // failed.
   var release=c.QuerySingle<ReleaseRow>(ReleaseSelect+" WHERE id=@id",new{id=r.ReleaseId},t);if(!release.Active && !(target.State=="installing" && r.State is "installed" or "failed"))throw new ConcurrencyException("Rilascio ritirato.");
   // Installed is final: after it, only a repeated installed report is accepted.
   if(target.State=="installed" && r.State!="installed")throw new ConcurrencyException("Aggiornamento già completato.");
   if(r.State=="installed" && r.InstalledVersion!=release.Version)throw new ValidationException("La versione installata non coincide con il pacchetto.");
   // COALESCE keeps the earlier installed_version when the report sends none, while detail is
   // overwritten even with null.
   c.Execute(@"UPDATE update_targets SET state=@State,installed_version=COALESCE(@InstalledVersion,installed_version),detail=@Detail,updated_at=@now WHERE terminal_id=@terminalId",new{r.State,r.InstalledVersion,r.Detail,now=Iso.Now(clock),terminalId},t);
  });
 }
 static ManagedUpdateReleaseDto Dto(ReleaseRow r)=>new(r.Id,r.Version,r.Sha256,r.SizeBytes,r.Notes,r.MinimumServerVersion,r.Active,r.CreatedAt);
 sealed class ReleaseRow{public long Id{get;set;}public string Version{get;set;}="";public string Sha256{get;set;}="";public long SizeBytes{get;set;}public string Notes{get;set;}="";public string MinimumServerVersion{get;set;}="";public bool Active{get;set;}public string CreatedAt{get;set;}="";}
 /// <summary>
 /// TerminalName and SiteCode are filled only by the join in Targets; the SELECT * queries leave
 /// them empty.
 /// </summary>
 sealed class TargetRow{public long TerminalId{get;set;}public long ReleaseId{get;set;}public string TerminalName{get;set;}="";public string SiteCode{get;set;}="";public string Component{get;set;}="";public string State{get;set;}="";public string? InstalledVersion{get;set;}public string? Detail{get;set;}public string UpdatedAt{get;set;}="";}
}
