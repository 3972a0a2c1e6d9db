/*
 * Coordinates server updates. UpdateMaintenanceGate counts in-flight work against a timed update
 * reservation. UpdatePaths lays out the folders where update requests are written and results are
 * read back. Enter and Leave must be paired around each operation, and Acquire succeeds only when
 * no operation is open.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;

namespace BelviNex.Server.Services;

public sealed class UpdateMaintenanceGate
{
  private readonly Lock _lock=new();
  private int _requests; private DateTimeOffset _until; private long _owner;
  /// <summary>
  /// While a reservation is active, new work is refused until the reservation is released or its
  /// time passes.
  /// </summary>
  public bool Enter() { using(_lock.EnterScope()) { if(_until>DateTimeOffset.UtcNow) return false; _requests++; return true; } }
  public void Leave() { using(_lock.EnterScope()) { _requests--; } }
  /// <summary>
  /// The reservation lapses by itself after 15 minutes even if Release is never called.
  /// </summary>
  public void Acquire(long owner) { using(_lock.EnterScope()) { if(_until>DateTimeOffset.UtcNow) throw new ConcurrencyException("Aggiornamento server già prenotato."); if(_requests!=0) throw new ConcurrencyException("Postazioni o operazioni ancora collegate: aggiornamento rinviato."); _until=DateTimeOffset.UtcNow.AddMinutes(15); _owner=owner; } }
  /// <summary>
  /// Release from a different owner does nothing.
  /// </summary>
  public void Release(long owner) { using(_lock.EnterScope()) { if(_owner==owner) _until=default; } }
}

public static class UpdatePaths
{
  /// <summary>
  /// An environment override replaces the common application data folder as the base.
  /// </summary>
  public static string Root=>Path.Combine(Environment.GetEnvironmentVariable("ELRAVIA_PROGRAMDATA")??Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"BELVINEX");
  public static string Downloads=>Path.Combine(Root,"updates");
  public static string Requests=>Path.Combine(Root,"updater","requests");
  public static string Results=>Path.Combine(Root,"updater","results");
  public static string Logs=>Path.Combine(Root,"updater","logs");
  public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
  public static string WriteRequest(UpdaterRequest request)
  {
    Directory.CreateDirectory(Requests); var path=Path.Combine(Requests,request.Version+"-"+request.RequestedBy+".json");
    // Writing a temp file and then moving it means a reader never sees a partial request. A second
    // request with the same version and requester overwrites the earlier file.
    var tmp=path+".tmp"; File.WriteAllText(tmp,JsonSerializer.Serialize(request,Json)); File.Move(tmp,path,true); return path;
  }
  public static UpdaterResult? ReadResult(string version)
  {
    var path=Path.Combine(Results,version+".json"); if(!File.Exists(path)) return null;
    // A missing or malformed result reads as null.
    try { return JsonSerializer.Deserialize<UpdaterResult>(File.ReadAllText(path),Json); } catch(JsonException) { return null; }
  }
  public static string UpdaterServiceStatus()
  {
    if(!OperatingSystem.IsWindows()) return "non disponibile (non Windows)";
    try { using var c=new ServiceController("BelviNexUpdater"); return c.Status.ToString(); }
    catch(InvalidOperationException) { return "non installato"; }
    catch(Exception e) { return "sconosciuto: "+e.Message; }
  }
}
