/*
 * Exchanges supplier price lists with a linked website over bearer-authenticated HTTP. Pull
 * downloads received PDFs into the supplier catalog, Publish sends the sellable catalog to the
 * site, and SellingCatalog overlays site prices on local offers. Pull and Publish share one
 * semaphore, so neither runs during the other. SellingCatalog takes no lock and falls back to the
 * local list on any failure. Each call builds its own HttpClient from the stored link settings.
 * Downloads are recorded in the same receipt store the email intake uses.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using BelviNex.Data.Stores;
using Microsoft.Extensions.Configuration;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelviNex.Server.Services;
public sealed class SupplierSiteService(BelviNex.Data.Stores.SiteSyncStore link,BelviNex.Data.Stores.SupplierCatalogStore catalog,BelviNex.Data.Stores.SupplierMailStore receipts,IClock clock)
{
  readonly BelviNex.Data.Stores.SiteSyncStore _link=link; readonly SemaphoreSlim gate=new(1,1);
  /// <summary>
  /// Only an approved link with a token is usable; otherwise the user is sent to the site settings.
  /// </summary>
  BelviNex.Data.Stores.SiteSyncStore.Settings Connection()
  { var s=_link.Get(); if(s.Status!="approved"||s.Token is null) throw new ValidationException("Collegare prima il sito da Impostazioni → Sito web."); return s; }
  /// <summary>
  /// Redirects are not followed, so a 3xx reply is returned as is and fails the success checks.
  /// </summary>
  static HttpClient Client()=>new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(30)};
  static HttpRequestMessage Request(BelviNex.Data.Stores.SiteSyncStore.Settings s,string path,HttpMethod method)
  { var r=new HttpRequestMessage(method,s.SiteUrl+path); r.Headers.Authorization=new("Bearer",s.Token); return r; }

  public async Task<object> Pull(Principal p,Actor actor,CancellationToken ct)
  {
    SupplierCatalogStore.Manage(p); if(!await gate.WaitAsync(0,ct)) throw new ConcurrencyException("Sincronizzazione listini già in corso.");
    try
    {
      var s=Connection(); using var client=Client();
      using var request=Request(s,"/api/elravia-sync/admin/supplier_inbox",HttpMethod.Get);
      using var response=await client.SendAsync(request,ct); if(!response.IsSuccessStatusCode) throw new ValidationException("Abilitare la delega Ricezione listini sul sito.");
      var json=await response.Content.ReadAsStringAsync(ct); using var document=JsonDocument.Parse(json); var count=0;
      foreach(var item in document.RootElement.GetProperty("items").EnumerateArray())
      {
        // Only GUID ids are used, which also keeps the value placed in the download path to a
        // fixed shape.
        var id=item.GetProperty("id").GetString(); if(!Guid.TryParse(id,out _)) continue;
        // The site URL is part of the receipt key, so the same id from another linked site counts
        // as new.
        var remote="site:"+s.SiteUrl+":"+id;
        if(receipts.Seen(remote)) continue;
        // Items not yet received or not PDF are skipped without a receipt, so the next pull
        // considers them again.
        if(item.GetProperty("status").GetString()!="received"||item.GetProperty("content_type").GetString()!="application/pdf") continue;
        using var download=Request(s,"/api/elravia-sync/supplier-inbox/"+id,HttpMethod.Get);
        using var file=await client.SendAsync(download,HttpCompletionOption.ResponseHeadersRead,ct);
        if(!file.IsSuccessStatusCode) throw new ValidationException("Scaricamento listino non riuscito.");
        // A missing Content-Length compares as false and passes; the copy loop below still
        // enforces the same limit.
        if(file.Content.Headers.ContentLength>BelviNex.Data.Importing.SupplierPdfParser.MaxBytes) throw new ValidationException("PDF troppo grande.");
        using var stream=await file.Content.ReadAsStreamAsync(ct);
        using var buffer=new MemoryStream();
        var block=new byte[81920]; int n;
        while((n=await stream.ReadAsync(block,ct))>0)
        { if(buffer.Length+n>BelviNex.Data.Importing.SupplierPdfParser.MaxBytes) throw new ValidationException("PDF troppo grande."); buffer.Write(block,0,n); }
        catalog.Import(item.GetProperty("filename").GetString()??"listino.pdf",buffer.ToArray(),p,actor);
        // The receipt follows the import. An exception aborts the whole pull, leaving earlier
        // items recorded but their count unreported.
        receipts.Received(remote,1); count++;
      }
      return new { pulled=count,message=$"Acquisiti {count} PDF dal sito. Aprire la revisione dei listini." };
    }
    finally { gate.Release(); }
  }
  public async Task<object> Publish(Principal p,CancellationToken ct)
  {
    SupplierCatalogStore.Manage(p); if(!await gate.WaitAsync(0,ct)) throw new ConcurrencyException("Sincronizzazione listini già in corso.");
    try
    {
      // Only fresh, available and priced items are sent. The "supplier-" id prefix is what
      // SellingCatalog matches returned prices against.
      var s=Connection(); var products=catalog.Catalog(p).Where(x=>!x.Stale&&x.Availability!="unavailable"&&x.PublicPriceCents>0)
        .Select(x=>new { site_product_id="supplier-"+x.Id,x.Brand,x.Description,Category=Category(x.Description),publicPriceCents=x.PublicPriceCents,publicPriceConfirmed=true,aliases=Array.Empty<string>(),compatibleWith=Array.Empty<string>(),compatibleLabel=x.Description,sourceDate=x.SourceDate,x.Availability,fixExamples=Array.Empty<string>(),refurbishedNew=false }).ToArray();
      // The 3000 cap applies after filtering.
      if(products.Length>3000) throw new ValidationException("Catalogo troppo grande: massimo 3000 prodotti.");
      // The revision is the current time in milliseconds, and publishedAt is derived from the same
      // value so both agree.
      var revision=clock.UtcNow.ToUnixTimeMilliseconds();
      var payload=JsonSerializer.Serialize(new{revision,publishedAt=DateTimeOffset.FromUnixTimeMilliseconds(revision).ToString("O"),products},Json);
      using var client=Client();
      using var request=Request(s,"/api/elravia-sync/supplier-catalog",HttpMethod.Post);
      request.Headers.Add("X-Elravia-Operator",p.OperatorId.ToString(CultureInfo.InvariantCulture));
      request.Content=new StringContent(payload,Encoding.UTF8,"application/json");
      using var response=await client.SendAsync(request,ct);
      if(!response.IsSuccessStatusCode) throw new ValidationException($"Invio al sito non confermato (HTTP {(int)response.StatusCode}). Verificare la delega Catalogo fornitori e riprovare dopo il controllo.");
      var json=await response.Content.ReadAsStringAsync(ct); using var doc=JsonDocument.Parse(json);
      // A 2xx reply still fails unless it echoes the exact revision sent.
      if(!doc.RootElement.TryGetProperty("revision",out var rev)||rev.GetInt64()!=revision) throw new ValidationException("Il sito non ha confermato la versione: verificare prima di riprovare.");
      return new{revision,products=products.Length,message=$"Il sito ha confermato {products.Length} prodotti. Giacenze delle sedi invariate."};
    }
    finally { gate.Release(); }
  }
  public async Task<IReadOnlyList<SupplierSellingOffer>> SellingCatalog(IReadOnlyList<SupplierSellingOffer> local,CancellationToken ct)
  {
    try
    {
      // Connection errors are caught below too, so an unlinked site simply yields the local
      // offers; the five-second timeout bounds the wait.
      var s=Connection(); using var client=Client(); client.Timeout=TimeSpan.FromSeconds(5);
      using var request=Request(s,"/api/elravia-sync/supplier-catalog",HttpMethod.Get);
      using var response=await client.SendAsync(request,ct); if(!response.IsSuccessStatusCode) return local;
      var json=await response.Content.ReadAsStringAsync(ct); using var doc=JsonDocument.Parse(json);
      // A duplicate id makes ToDictionary throw, which also falls back to the local list.
      var prices=doc.RootElement.GetProperty("prices").EnumerateArray().ToDictionary(x=>x.GetProperty("id").GetString()!,x=>x.GetProperty("priceCents").GetInt64());
      // Matched offers get the site price and are flagged confirmed; unmatched ones are returned
      // unchanged.
      return local.Select(x=>prices.TryGetValue("supplier-"+x.Id,out var price)?x with{PublicPriceCents=price,SitePriceConfirmed=true}:x).ToArray();
    }
    catch(Exception ex) when(ex is not OutOfMemoryException) { return local; }
  }
  /// <summary>
  /// Patterns are tried in order and the first match wins, so "Cavo iPhone" becomes Accessori, not
  /// Smartphone. "TV " and " PC " need their spaces to match, and no match gives Altro.
  /// </summary>
  static string Category(string s)=>new[]{"CAVO|CARICAT|EARPODS|AIRPODS|AURIC|CUFFIE|POWER|DISPLAY|BATTER|COVER|PELLIC","IPAD|TABLET","TV |TELEVIS","CONSOLE|PLAYSTATION|NINTENDO","NOTEBOOK|MACBOOK|LAPTOP| PC ","IPHONE|GALAXY|SMARTPHONE|REDMI|POCO"}.Select((p,i)=>Regex.IsMatch(s,p,RegexOptions.IgnoreCase)?new[]{"Accessori","Tablet","TV","Console","Computer","Smartphone"}[i]:null).FirstOrDefault(x=>x is not null)??"Altro";
  /// <summary>
  /// Web defaults camel-case names such as Brand to brand and leave snake-case names like
  /// site_product_id as written.
  /// </summary>
  static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
}
