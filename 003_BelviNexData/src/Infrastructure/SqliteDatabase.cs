/*
 * Opens pooled SQLite connections and sets WAL journaling, foreign keys, busy timeout and NORMAL
 * sync on each one. Work runs either without a transaction through Read, or inside a serializable
 * transaction through InTransaction. That transaction commits when the work returns and rolls back
 * when it throws. The constructor registers Dapper settings once per process: underscore names
 * match Pascal-case properties, bools travel as 0/1 integers, and doubles are read from numeric,
 * decimal or string values.
 */
using System.Data;using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
namespace BelviNex.Data.Infrastructure;
public sealed class DatabaseOptions{public string Path{get;set;}="elravia.db";public string? SecretsKeyId{get;set;}="dev-1";public string? SecretsKeyBase64{get;set;}
 public string? SecretsKeyPath{get;set;}
 public int BusyTimeoutMs{get;set;}=5000;}
public sealed class SqliteDatabase
{
 static int _dapperConfigured;
 readonly string _connectionString;
 public SqliteDatabase(DatabaseOptions options){Options=options;ConfigureDapper();_connectionString=new SqliteConnectionStringBuilder{DataSource=options.Path,Mode=SqliteOpenMode.ReadWriteCreate,Cache=SqliteCacheMode.Default,Pooling=true,DefaultTimeout=Math.Max(1,options.BusyTimeoutMs/1000)}.ToString();}
 public DatabaseOptions Options{get;}
 public SqliteConnection Open()
 {
  var connection=new SqliteConnection(_connectionString);connection.Open();
  using var pragma=connection.CreateCommand();pragma.CommandText=$"PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout={Options.BusyTimeoutMs}; PRAGMA synchronous=NORMAL;";pragma.ExecuteNonQuery();
  return connection;
 }
 public T InTransaction<T>(Func<IDbConnection,IDbTransaction,T> work,bool durable=false,bool retry=false,bool batch=false,bool serializable=true,bool write=true,bool writeTransaction=true)
 {
  // retry, batch, serializable, write and writeTransaction change nothing: every transaction is serializable and takes the write lock when it begins.
  using var connection=Open();
  // Open resets synchronous to NORMAL each time, so FULL lasts only for this connection's use.
  if(durable)connection.Execute("PRAGMA synchronous=FULL;");
  using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
  try{var result=work(connection,transaction);transaction.Commit();return result;}
  catch{try{transaction.Rollback();}catch{}throw;}
 }
 public void InTransaction(Action<IDbConnection,IDbTransaction> work)=>InTransaction((c,t)=>{work(c,t);return 0;});
 /// <summary>
 /// Without a transaction, each statement commits on its own.
 /// </summary>
 public T Read<T>(Func<IDbConnection,T> work){using var c=Open();return work(c);}
 public static void ConfigureDapper()
 {
  // The exchange lets only the first caller across all threads register the handlers; later calls
  // return at once.
  if(Interlocked.Exchange(ref _dapperConfigured,1)==1)return;
  DefaultTypeMap.MatchNamesWithUnderscores=true;
  SqlMapper.AddTypeHandler(new BoolHandler());
  SqlMapper.AddTypeHandler(new NullableBoolHandler());
  SqlMapper.AddTypeHandler(new DoubleHandler());
  SqlMapper.AddTypeHandler(new NullableDoubleHandler());
 }
 sealed class BoolHandler:SqlMapper.TypeHandler<bool>
 {
  /// <summary>
  /// Any string other than "1", "true" or "True" reads as false.
  /// </summary>
  public override bool Parse(object value)=>value switch{bool b=>b,long n=>n!=0,int i=>i!=0,string s=>s=="1"||s=="true"||s=="True",_=>Convert.ToBoolean(value,CultureInfo.InvariantCulture)};
  /// <summary>
  /// Bools are stored as Int64 1 or 0.
  /// </summary>
  public override void SetValue(IDbDataParameter parameter,bool value){parameter.DbType=DbType.Int64;parameter.Value=value?1L:0L;}
 }
 sealed class NullableBoolHandler:SqlMapper.TypeHandler<bool?>
 {
  public override bool? Parse(object value)=>value==null||value is DBNull?null:value switch{bool b=>b,long n=>n!=0,int i=>i!=0,_=>Convert.ToBoolean(value,CultureInfo.InvariantCulture)};
  public override void SetValue(IDbDataParameter parameter,bool? value){parameter.DbType=DbType.Int64;parameter.Value=value is null?DBNull.Value:value.Value?1L:0L;}
 }
 sealed class DoubleHandler:SqlMapper.TypeHandler<double>
 {
  /// <summary>
  /// Strings are parsed with the invariant culture, so "2.5" reads as 2.5.
  /// </summary>
  public override double Parse(object value)=>value switch{double d=>d,long n=>n,int i=>i,decimal m=>(double)m,string s=>double.Parse(s,CultureInfo.InvariantCulture),_=>Convert.ToDouble(value,CultureInfo.InvariantCulture)};
  public override void SetValue(IDbDataParameter parameter,double value){parameter.DbType=DbType.Double;parameter.Value=value;}
 }
 sealed class NullableDoubleHandler:SqlMapper.TypeHandler<double?>
 {
  public override double? Parse(object value)=>value==null||value is DBNull?null:value switch{double d=>d,long n=>n,int i=>i,decimal m=>(double)m,string s=>double.Parse(s,CultureInfo.InvariantCulture),_=>Convert.ToDouble(value,CultureInfo.InvariantCulture)};
  /// <summary>
  /// A null value is written as DBNull.
  /// </summary>
  public override void SetValue(IDbDataParameter parameter,double? value){parameter.DbType=DbType.Double;parameter.Value=value.HasValue?value.Value:DBNull.Value;}
 }
}
