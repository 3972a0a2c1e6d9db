/*
 * Stores column layouts per server and operator in one JSON file each, named by a SHA-256 hash of
 * the normalized server and the operator id. Save takes a named mutex, merges the incoming columns
 * over what is already stored, writes through a temporary file, and then raises the static Changed
 * event. Resolve combines a catalog table definition with the saved entries, clamping widths and
 * giving defaults to unsaved columns.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelviNex.Client.ViewModels;
namespace BelviNex.Client.Infrastructure;

public sealed record ColumnPreference(string Key,double Width,string Unit,int Order,bool Visible);
public sealed class TablePreferenceFile
{
 public int Schema {get;set;}=1;
 public Dictionary<string,List<ColumnPreference>> Tables {get;set;}=new();
}
public sealed class TablePreferences
{
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
 public static IReadOnlyList<TableDefinition> Catalog {get;}=ReadCatalog();
 string _root;
 static List<TableDefinition> ReadCatalog(){using var s=typeof(TablePreferences).Assembly.GetManifestResourceStream("BelviNex.Client.Infrastructure.TableCatalog.json")!;return JsonSerializer.Deserialize<List<TableDefinition>>(s,Json)!;}
 public TablePreferences(string root){_root=root;}
 public static event Action<string>? Changed;
 public string FilePath(string server,long operatorId){var raw=server.Trim().TrimEnd('/').ToLowerInvariant()+"|"+operatorId;return Path.Combine(_root,Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))+".json");}
 /// <summary>
 /// A missing file gives an empty set, while a wrong schema or bad JSON throws. Save reads before
 /// writing, so an unreadable file is never overwritten.
 /// </summary>
 TablePreferenceFile Read(string path){if(!File.Exists(path))return new();try{var v=JsonSerializer.Deserialize<TablePreferenceFile>(File.ReadAllText(path),Json);if(v==null||v.Schema!=1||v.Tables==null)throw new InvalidDataException("Formato preferenze non riconosciuto.");return v;}catch(JsonException ex){throw new InvalidDataException("Preferenze colonne non leggibili: il file originale è conservato.",ex);}}
 public IReadOnlyList<ColumnPreference> Get(string server,long operatorId,string table)=>Read(FilePath(server,operatorId)).Tables.GetValueOrDefault(table)??[];
 public void Save(string server,long operatorId,string table,IEnumerable<ColumnPreference> values,bool reset=false)
 {
  var path=FilePath(server,operatorId);
  // The mutex name comes from the hashed file name, so only writers for the same server and
  // operator block each other.
  using var mutex=new Mutex(false,"ElraviaTable"+Path.GetFileNameWithoutExtension(path));
  var owns=false;
  // An abandoned mutex still counts as acquired.
  try {owns=mutex.WaitOne(TimeSpan.FromSeconds(3));}catch(AbandonedMutexException){owns=true;}
  if(!owns)throw new IOException("Preferenze occupate da un'altra finestra. Riprova.");
  try
  {
   Directory.CreateDirectory(_root);
   var f=Read(path);var incoming=values.ToList();
   // Incoming columns come first, then stored columns whose keys are not among them. With reset
   // the stored list is replaced outright.
   f.Tables[table]=reset ? incoming : [.. incoming, .. f.Tables.GetValueOrDefault(table)?.Where(x=>!incoming.Any(n=>n.Key==x.Key))??[]];
   var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
   // The data is flushed to disk before the move replaces the target. If the move fails, finally
   // deletes the leftover temporary file.
   try{using(var s=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(s,f,Json);s.Flush(true);}File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}
  }finally{mutex.ReleaseMutex();}
  Changed?.Invoke(table);
 }
 public static List<ColumnPreference> Resolve(TableDefinition table,IEnumerable<ColumnPreference> saved,bool simple)
 {
  // Null or empty keys are dropped, and for duplicate keys the last entry wins.
  var byKey=saved.Where(x=>x!=null&&!string.IsNullOrEmpty(x.Key)).GroupBy(x=>x.Key).ToDictionary(x=>x.Key,x=>x.Last());
  var result=new List<ColumnPreference>();
  foreach(var column in table.Columns)
  {
   if(byKey.TryGetValue(column.Key,out var p))
   {
    // A Star width of 500 becomes 100, and a Pixel width of 10 with MinWidth 40 becomes 40. A NaN
    // width falls back to MinWidth. Any unit other than Auto, Star or Pixel becomes Pixel.
    result.Add(p with{Width=double.IsFinite(p.Width)?(p.Unit=="Star"?Math.Clamp(p.Width,.1,100):Math.Clamp(p.Width,column.MinWidth,2400)):column.MinWidth,Unit=p.Unit is "Auto" or "Star" or "Pixel"?p.Unit:"Pixel"});
   }
   else
   {
    var star=column.Width.Contains('*');
    // "120" gives max(120, MinWidth), "2*" fails to parse and gives 1, and "Auto" gives MinWidth.
    double w=double.TryParse(column.Width,NumberStyles.Number,CultureInfo.InvariantCulture,out var px)?Math.Max(px,column.MinWidth):star?1:column.MinWidth;
    // Order int.MaxValue puts unsaved columns after saved ones. Simple mode hides advanced
    // columns.
    result.Add(new(column.Key,w,star?"Star":column.Width=="Auto"?"Auto":"Pixel",int.MaxValue,!simple||!column.Advanced));
   }
  }
  // OrderBy is stable, so equal orders keep catalog order; the result is renumbered 0..n-1.
  return result.OrderBy(x=>x.Order).Select((x,i)=>x with{Order=i}).ToList();
 }
}
