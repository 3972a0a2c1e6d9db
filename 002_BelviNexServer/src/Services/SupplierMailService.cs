/*
 * Polls a Gmail IMAP folder for supplier messages, feeds their PDF attachments into the supplier
 * catalog and records which messages were handled. Check serves interactive callers and the
 * background loop below, which passes a null principal. A semaphore allows one check at a time.
 * The folder is opened read-only, so per-message keys stored in SupplierMailStore are what stop a
 * message from being processed twice across runs.
 */
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Data.Infrastructure;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Extensions.Hosting;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelviNex.Server.Services;
public sealed class SupplierMailService(BelviNex.Data.Stores.SupplierMailStore mail,BelviNex.Data.Stores.SupplierCatalogStore catalog,BelviNex.Server.Infrastructure.ServerOptions options)
{
  readonly BelviNex.Data.Stores.SupplierMailStore _mail=mail; readonly BelviNex.Data.Stores.SupplierCatalogStore _catalog=catalog;
  readonly SemaphoreSlim gate=new(1,1);
  public async Task<BelviNex.Core.Contracts.SupplierMailCheckResult> Check(Principal? p,CancellationToken ct)
  {
    // Interactive calls are checked by SupplierMailStore.Admin; the background caller passes null
    // and skips that check.
    if(p is not null) BelviNex.Data.Stores.SupplierMailStore.Admin(p);
    // A zero timeout makes a concurrent call fail at once instead of queueing. The throw sits
    // before try, so finally releases only a gate that was acquired.
    if(!await gate.WaitAsync(0,ct)) throw new ConcurrencyException("Controllo email già in corso.");
    try
    {
      var (settings,password)=_mail.Connection();
      if(password is null) throw new ValidationException("Collegare Gmail con una password per app, inserita dal PC server.");
      // The password check comes first, so even a background run with reception disabled fails
      // when no password is stored.
      if(p is null&&!settings.Enabled) return new(0,0,0,"Ricezione automatica disattivata.");
      using var client=new ImapClient(); client.Timeout=30000;
      await client.ConnectAsync(options.SupplierMailHost,options.SupplierMailPort,MailKit.Security.SecureSocketOptions.SslOnConnect,ct);
      await client.AuthenticateAsync(settings.Address,password,ct);
      var folder=await client.GetFolderAsync(settings.Folder,ct); await folder.OpenAsync(FolderAccess.ReadOnly,ct);
      var matches=await folder.SearchAsync(MailKit.Search.SearchQuery.All,ct);
      int imported=0,seen=0,failed=0,received=0;
      // Already-processed messages are skipped and messages that fail do not count toward the cap,
      // so each run receives at most 50 new messages and the rest wait for the next check.
      var batch=matches.Where(uid=>!_mail.Seen(Key(settings,folder.UidValidity,uid.Id)));
      foreach(var uid in batch)
      {
        if(received>=50) break;
        ct.ThrowIfCancellationRequested(); var key=Key(settings,folder.UidValidity,uid.Id);
        var summary=await folder.FetchAsync([uid],MailKit.MessageSummaryItems.Size,ct);
        // Oversized messages are counted as failed without being marked received, so every later
        // run counts them again.
        if(summary.Any(x=>x.Size>20*1024*1024)) { failed++; continue; }
        try
        {
          var message=await folder.GetMessageAsync(uid,ct); var pdfs=message.Attachments.OfType<MimeKit.MimePart>().Where(x=>x.FileName?.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase)==true).Take(21).ToArray();
          // Take(21) is enough to detect more than 20 PDFs; such a message fails and stays
          // unmarked.
          if(pdfs.Length>20) { failed++; continue; }
          var count=0;
          foreach(var part in pdfs)
          {
            // The stream throws once decoded bytes would pass MaxBytes, and the per-message catch
            // turns that into a failed message.
            using var memory=new LimitedAttachmentStream(BelviNex.Data.Importing.SupplierPdfParser.MaxBytes); await part.Content.DecodeToAsync(memory,ct);
            var data=memory.ToArray();
            var before=_catalog.ImportsForIntakeCount();
            _catalog.Ingest(part.FileName,data,"email",Actor.System);
            if(_catalog.ImportsForIntakeCount()>before) imported++; else seen++;
            count++;
          }
          // The key is stored only after every PDF went in. If a later attachment throws, the
          // message is retried next run and its earlier PDFs are ingested again.
          _mail.Received(key,count); received++;
        }
        catch(Exception ex) when(ex is not OperationCanceledException and not OutOfMemoryException) { failed++; }
      }
      await client.DisconnectAsync(true,ct);
      var status=$"Ricevuti {imported} PDF, {seen} già presenti, {failed} messaggi da verificare. I documenti attendono revisione.";
      _mail.Result(status);
      return new(imported,seen,failed,status);
    }
    catch(Exception ex) when(ex is not OperationCanceledException and not OutOfMemoryException)
    {
      // Every other error ends here, including the missing-password ValidationException above, so
      // callers get this generic message and the store keeps the matching status.
      _mail.Result("Ricezione non completata. Verificare credenziale Gmail, etichetta e connessione.");
      throw new ValidationException("Ricezione Gmail non completata. Verificare password per app, etichetta dedicata e connessione.");
    }
    finally { gate.Release(); }
  }
  /// <summary>
  /// The key hashes address, folder, UIDVALIDITY and UID, e.g. "{address}|{folder}|7|42". A new
  /// UIDVALIDITY gives every message a new key, so all of them are fetched again.
  /// </summary>
  static string Key(BelviNex.Core.Contracts.SupplierMailSettings s,uint validity,uint uid)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{s.Address}|{s.Folder}|{validity}|{uid}")));
  /// <summary>
  /// Rejects any write that would push Length past the limit: with a limit of 10 and 8 bytes held,
  /// a 3-byte write throws. The async overrides route to the checked synchronous writes, so
  /// DecodeToAsync cannot bypass the limit.
  /// </summary>
  sealed class LimitedAttachmentStream(int limit):MemoryStream
  {
    int maxBytes=limit;
    public override void Write(byte[] b,int o,int n)
    { if(Length+n>maxBytes) throw new InvalidDataException("Allegato troppo grande."); base.Write(b,o,n); }
    public override void Write(ReadOnlySpan<byte> b)
    { if(Length+b.Length>maxBytes) throw new InvalidDataException("Allegato troppo grande."); base.Write(b); }
    public override Task WriteAsync(byte[] b,int o,int n,CancellationToken ct)
    { Write(b,o,n); return Task.CompletedTask; }
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> b,CancellationToken ct=default)
    { Write(b.Span); return ValueTask.CompletedTask; }
  }
}

public sealed class SupplierMailBackgroundService(BelviNex.Data.Stores.SupplierMailStore settings,SupplierMailService mail):BackgroundService
{
  protected override async Task ExecuteAsync(CancellationToken ct)
  {
    while(!ct.IsCancellationRequested)
    {
      try
      {
        await Task.Delay(TimeSpan.FromMinutes(5),ct);
        // Testing Enabled here avoids calling Check, which would otherwise fail on a missing
        // password even while reception is off. The catch below swallows other errors so the loop
        // keeps running.
        if(Environment.GetEnvironmentVariable("ELRAVIA_UPDATE_PROBE")!="1"&&settings.Connection().Item1.Enabled) await mail.Check(null,ct);
      }
      catch(OperationCanceledException) when(ct.IsCancellationRequested) { break; }
      catch(Exception) { }
    }
  }
}
