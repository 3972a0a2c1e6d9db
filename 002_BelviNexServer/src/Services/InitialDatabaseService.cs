/*
 * Downloads a seed database archive from a remote host and imports it, but only into an empty
 * local store whose site link is approved. Status reports the same readiness checks as text.
 * DownloadAsync runs one download at a time. It fetches a manifest, streams the archive into a
 * per-run temporary folder, and checks the archive's size and SHA-256 against the manifest. It
 * then extracts exactly two entries, confirms the link has not changed, backs up and imports. The
 * temporary folder is always removed and the gate released, whether the run succeeds or fails.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Infrastructure;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;

namespace BelviNex.Server.Services;

/// <summary>Scarica e importa il database iniziale dall'hosting in un gestionale ancora vuoto.</summary>
public sealed class InitialDatabaseService
{
    public const string Host="https://desktop-downloads.vendor.example";
    private readonly InitialDatabaseLoader loader;private readonly SiteSyncStore site;private readonly SystemStore system;private readonly ServerOptions options;
    /// <summary>
    /// One slot; DownloadAsync tries it with zero wait, so a second call fails immediately instead
    /// of queuing.
    /// </summary>
    private readonly SemaphoreSlim gate=new(1,1);
    /// <summary>Trasporto sostituibile; se null si usa la rete reale.</summary>
    public HttpMessageHandler? Transport{private get;set;}
    public InitialDatabaseService(InitialDatabaseLoader loader,SiteSyncStore site,SystemStore system,ServerOptions options)
    {this.loader=loader;this.site=site;this.system=system;this.options=options;}
    /// <summary>
    /// Messages are checked in order: a populated store wins over a missing link.
    /// </summary>
    public InitialDatabaseStatus Status()
    {
        var empty=loader.IsEmpty();var linked=site.Get().Status=="approved";
        return new(empty,linked,!empty?"Archivio già popolato: i dati esistenti sono protetti.":!linked?"Collega prima il server al sito dalla scheda Sito web.":"Pronto a scaricare il database dal vostro hosting.");
    }
    public async Task<InitialDatabaseResult> DownloadAsync(Principal principal,CancellationToken ct)
    {
        if(!principal.IsAdmin)throw new ForbiddenException("Solo l'amministratore può scaricare il database iniziale.");
        // This sits before the try, so finally only releases a gate that was actually acquired.
        if(!await gate.WaitAsync(0,ct))throw new ConcurrencyException("Download del database già in corso.");
        // A fresh GUID folder per run keeps parallel leftovers and extracted files apart.
        var temporary=Path.Combine(options.DataDirectory,"initial-download",Guid.NewGuid().ToString("N"));
        try
        {
            // Emptiness is checked again inside the gate, because Status may be stale.
            if(!loader.IsEmpty())throw new ValidationException("Il gestionale contiene già dati: non verranno sovrascritti.");
            var link=site.Get();if(link.Status!="approved"||link.Token is null)throw new ValidationException("Collega e approva prima il server nella scheda Sito web.");
            // Il download è riservato ai server collegati ai domini approvati del sito.
            var siteOrigin=new Uri(link.SiteUrl).GetLeftPart(UriPartial.Authority);
            // Only the scheme, host and port are compared, exactly; an http scheme or another
            // subdomain is rejected.
            if(siteOrigin!="https://www.vendor-shop.example"&&siteOrigin!="https://vendor-shop.example"&&siteOrigin!="https://site-staging.vendor.example")throw new ValidationException("Il download richiede il collegamento al sito ELRAVIA.");
            // Redirects are off on the real handler; an injected transport is not disposed with
            // the client.
            using var client=Transport==null?new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}):new HttpClient(Transport,false);
            client.Timeout=TimeSpan.FromMinutes(10);client.DefaultRequestHeaders.UserAgent.ParseAdd("BelviNex/1.0");
            client.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",link.Token);
            client.DefaultRequestHeaders.Add("X-Elravia-Site",siteOrigin);
            // Check maps 401/403 to ForbiddenException and any other non-success status to
            // ValidationException.
            using var manifestResponse=await client.GetAsync(options.InitialDatabaseHost+"/v1/database/manifest",ct);Check(manifestResponse);
            var manifest=await manifestResponse.Content.ReadFromJsonAsync<InitialDatabaseManifest>(ct)??throw new ValidationException("Manifest del database non valido.");
            // Accepts 1 to 100,000,000 bytes and exactly 64 hex characters, the length of a hex
            // SHA-256.
            if(manifest.SizeBytes<=0||manifest.SizeBytes>100_000_000||manifest.Sha256.Length!=64||!manifest.Sha256.All(Uri.IsHexDigit))throw new ValidationException("Dimensione o impronta del database non valida.");
            Directory.CreateDirectory(temporary);var archive=Path.Combine(temporary,"database.zip");
            // ResponseHeadersRead lets the body be streamed to disk instead of buffered in memory.
            using(var response=await client.GetAsync(options.InitialDatabaseHost+"/v1/database/archive",HttpCompletionOption.ResponseHeadersRead,ct))
            {
                Check(response);
                await using(var input=await response.Content.ReadAsStreamAsync(ct))
                await using(var output=File.Create(archive))
                {
                    var buffer=new byte[81920];var total=0L;int read;
                    while((read=await input.ReadAsync(buffer,ct))>0)
                    {total+=read;if(total>manifest.SizeBytes)throw new ValidationException("Download più grande del manifest: operazione interrotta.");await output.WriteAsync(buffer.AsMemory(0,read),ct);}
                    // A short download is rejected too, so the size must match exactly.
                    if(total!=manifest.SizeBytes)throw new ValidationException("Download incompleto. Puoi riprovare: il database locale non è stato modificato.");
                }
            }
            await using(var output=File.OpenRead(archive))
            {
                // Hex digests are compared case-insensitively, since the manifest may use either
                // case.
                var hash=await SHA256.HashDataAsync(output,ct);if(!string.Equals(Convert.ToHexString(hash),manifest.Sha256,StringComparison.OrdinalIgnoreCase))throw new ValidationException("Impronta del download non valida: nessun dato importato.");
            }
            using(var zip=ZipFile.OpenRead(archive))
            {
                // Caps on uncompressed size: 500,000,000 bytes for the database and 4096 for the
                // key.
                Extract(zip,"seed-build/elravia-iniziale.db",Path.Combine(temporary,"database.db"),500_000_000);
                Extract(zip,"seed-build/secrets.key",Path.Combine(temporary,"secrets.key"),4096);
            }
            var final=site.Get();
            // If the link was re-approved or revoked during the download, nothing local has been
            // touched yet.
            if(final.LinkVersion!=link.LinkVersion||final.Status!="approved")throw new ConcurrencyException("Collegamento modificato durante il download: riprova.");
            // This is the last cancellation point; after it the backup and import run.
            ct.ThrowIfCancellationRequested();
            system.Backup(options.BackupDirectory);
            // portable: true keeps the key file as written, with no machine-specific rewrite.
            var totals=loader.Import(Path.Combine(temporary,"database.db"),SecretsKey.Load(Path.Combine(temporary,"secrets.key"),true),principal.OperatorId);
            system.Log("info","initial-database","imported","Database iniziale "+manifest.Version+" scaricato e importato; impronta "+manifest.Sha256,operatorId:principal.OperatorId);
            return new(manifest.Version,totals,"Database scaricato e caricato. Accessi e impostazioni della postazione sono stati conservati.");
        }catch(HttpRequestException)
        {
            throw new ValidationException("Hosting non raggiungibile. Nessun dato locale è stato sostituito; riprova quando torna la connessione.");
        }finally
        {
            // Clearing pooled SQLite connections keeps the extracted database from staying open
            // when the folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // A folder that cannot be deleted is left behind and does not fail the call.
            try{if(Directory.Exists(temporary))Directory.Delete(temporary,true);}catch(IOException){}
            gate.Release();
        }
    }
    private static void Check(HttpResponseMessage response)
    {
        if(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)throw new ForbiddenException("Il sito non autorizza il download: verifica il collegamento amministratore.");
        if(!response.IsSuccessStatusCode)throw new ValidationException("Database non disponibile sull'hosting. Riprova più tardi.");
    }
    // Un solo elemento, con nome esatto (confronto ordinale) e dimensione entro il limite.
    private static void Extract(ZipArchive zip,string name,string destination,long maximum)
    {
        // Matching is ordinal and on the full path. Duplicates, an empty entry or an oversized
        // entry are rejected, and Length is the uncompressed size.
        var entries=zip.Entries.Where(e=>string.Equals(e.FullName,name,StringComparison.Ordinal)).ToArray();
        if(entries.Length!=1||entries[0].Length<=0||entries[0].Length>maximum)throw new ValidationException("Archivio database non valido.");
        entries[0].ExtractToFile(destination);
    }
}
