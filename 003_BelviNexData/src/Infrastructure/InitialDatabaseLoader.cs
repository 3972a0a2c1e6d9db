/*
 * Copies a downloaded SQLite database into an empty local one within one transaction. Import first
 * migrates the source file and checks its integrity and foreign keys. It also refuses a source
 * holding any operator other than id 1. It then attaches the file to the local connection and
 * checks that the local business tables are empty and that the caller is an active administrator.
 * Tables are copied with every operator reference rewritten to that administrator, and repair
 * secrets are re-encrypted under the local key. A final foreign-key check runs before commit, and
 * the attachment is dropped in a finally block.
 */
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using BelviNex.Core.Logic;using BelviNex.Core.Security;
namespace BelviNex.Data.Infrastructure;
public sealed class InitialDatabaseLoader(SqliteDatabase database,SecretBox localSecrets)
{
 /// <summary>
 /// Business tables must all be empty locally; Import copies them in this order and handles
 /// repair_secrets on its own.
 /// </summary>
 public static readonly string[] BusinessTables={"categories","suppliers","customers","products","product_barcodes","serial_units","product_prices","stock_levels","stock_movements","sales","sale_lines","payments","repairs","repair_events","repair_secrets","import_runs","import_items","counters"};
 /// <summary>
 /// Catalog tables are not required to be empty: their local rows are deleted and replaced by the
 /// source rows.
 /// </summary>
 static readonly string[] CatalogTables={"vat_codes","price_lists"};
 public bool IsEmpty()=>database.Read(c=>BusinessTables.All(t=>c.ExecuteScalar<long>($"SELECT COUNT(*) FROM \"{t}\"")==0));
 public IReadOnlyDictionary<string,long> Import(string sourcePath,SecretBox sourceSecrets,long administratorId)
 {
  var incoming=new SqliteDatabase(new DatabaseOptions{Path=sourcePath});var migrator=new Infrastructure.Migrator(incoming);
  // Migrating the incoming file first gives both files the same schema, so column names read for a
  // table exist on both sides.
  migrator.Apply();
  using(var reader=incoming.Open())
  {
   if(reader.ExecuteScalar<string>("PRAGMA integrity_check")!="ok"||reader.Query<object>("PRAGMA foreign_key_check").Any())throw new ValidationException("Il database scaricato non supera i controlli di integrità.");
   // Operator rows themselves are not copied; only the references to them are remapped to the
   // administrator.
   if(reader.ExecuteScalar<long>("SELECT COUNT(*) FROM operators WHERE id <> 1")!=0)throw new ValidationException("La consegna contiene operatori storici da riconciliare: importazione automatica interrotta.");
  }
  using var connection=database.Open();
  // ATTACH runs before BeginTransaction because SQLite does not allow attaching inside a
  // transaction.
  connection.Execute("ATTACH DATABASE @sourcePath AS incoming",new{sourcePath});
  try
  {
   // Deferred foreign keys let tables be filled in list order whatever their dependencies, with
   // violations checked only at the end.
   using var tx=connection.BeginTransaction();connection.Execute("PRAGMA defer_foreign_keys=ON",null,tx);
   foreach(var t in BusinessTables) if(connection.ExecuteScalar<long>("SELECT COUNT(*) FROM main."+Quote(t),null,tx)!=0)throw new ValidationException("Il gestionale contiene già dati: download iniziale bloccato per conservarli. Non è una sincronizzazione né un ripristino.");
   if(connection.ExecuteScalar<long>("SELECT COUNT(*) FROM operators WHERE id=@administratorId AND role='amministratore' AND active=1",new{administratorId},tx)!=1)throw new ForbiddenException("Solo l'amministratore può inizializzare il database.");
   var result=new Dictionary<string,long>();
   foreach(var table in CatalogTables.Concat(BusinessTables.Where(t=>t!="repair_secrets")))
   {
    var columns=connection.Query<string>("SELECT name FROM pragma_table_info('"+table+"')",null,tx).ToArray();
    var operatorColumns=connection.Query<string>("SELECT \"from\" FROM pragma_foreign_key_list('"+table+"') WHERE \"table\"='operators'",null,tx).ToHashSet();
    // import_runs.operator_id has no declared foreign key, so it is added by hand to be remapped
    // too.
    if(table=="import_runs")operatorColumns.Add("operator_id");
    var select=string.Join(",",columns.Select(Quote));
    // A non-null operator id, for example 7, becomes @administratorId, while NULL stays NULL.
    var adapted=string.Join(",",columns.Select(c=>operatorColumns.Contains(c)?"CASE WHEN "+Quote(c)+" IS NULL THEN NULL ELSE @administratorId END":Quote(c)));
    if(CatalogTables.Contains(table))connection.Execute("DELETE FROM main."+Quote(table),null,tx);
    // Each result entry is the local count after the copy; for business tables it equals the
    // copied rows because they started empty.
    connection.Execute($"INSERT INTO main.{Quote(table)} ({select}) SELECT {adapted} FROM incoming.{Quote(table)}",new{administratorId},tx);result[table]=connection.ExecuteScalar<long>("SELECT COUNT(*) FROM main."+Quote(table),null,tx);
   }
   foreach(var row in connection.Query<SecretRow>("SELECT * FROM incoming.repair_secrets",null,tx))
   {
    // The source key decrypts and the local key encrypts; KeyId records which local key was used.
    var plain=sourceSecrets.Decrypt(row.CipherText,row.Nonce);var local=localSecrets.Encrypt(plain);
    connection.Execute("INSERT INTO main.repair_secrets(repair_id,cipher_text,nonce,key_id,created_at,expires_at,accessed_at,access_count) VALUES(@RepairId,@CipherText,@Nonce,@KeyId,@CreatedAt,@ExpiresAt,@AccessedAt,@AccessCount)",new{row.RepairId,CipherText=local.Item1,Nonce=local.Item2,KeyId=localSecrets.KeyId,row.CreatedAt,row.ExpiresAt,row.AccessedAt,row.AccessCount},tx);
   }
   result["repair_secrets"]=connection.ExecuteScalar<long>("SELECT COUNT(*) FROM main.repair_secrets",null,tx);
   // Only the import.reference_date setting is carried over, and it replaces any local value.
   connection.Execute("INSERT OR REPLACE INTO main.settings(key,value_json,updated_at) SELECT key,value_json,updated_at FROM incoming.settings WHERE key='import.reference_date'",null,tx);
   // Checking explicitly before commit throws a clear message and rolls everything back.
   if(connection.Query("PRAGMA main.foreign_key_check",null,tx).Any())throw new ValidationException("Relazioni del database non valide: nessun dato è stato importato.");
   tx.Commit();return result;
  }
  finally{connection.Execute("DETACH DATABASE incoming");}
 }
 /// <summary>
 /// Embedded quotes are doubled, so a"b becomes "a""b".
 /// </summary>
 static string Quote(string value)=>"\""+value.Replace("\"","\"\"")+"\"";
 sealed class SecretRow{public long RepairId{get;set;}public byte[] CipherText{get;set;}=[];public byte[] Nonce{get;set;}=[];public string CreatedAt{get;set;}="";public string? ExpiresAt{get;set;}public string? AccessedAt{get;set;}public long AccessCount{get;set;}}
}
