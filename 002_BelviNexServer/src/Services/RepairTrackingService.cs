/*
 * Posts repair status payloads to the linked site and records each result in the tracking store. A
 * shared gate serializes the background cycle and manual sends. A run stops at the first
 * unconfirmed send or when the link version changes, so remaining items wait for a later run.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BelviNex.Data.Stores;

namespace BelviNex.Server.Services;

/// <summary>Invia al sito gli aggiornamenti sullo stato delle riparazioni.</summary>
public sealed class RepairTrackingService
{
    private readonly RepairTrackingStore tracking;private readonly SiteSyncStore site;
    private readonly SemaphoreSlim gate=new(1,1);
    public RepairTrackingService(RepairTrackingStore tracking,SiteSyncStore site){this.tracking=tracking;this.site=site;}
    /// <summary>
    /// A null id sends every due id; otherwise only the given one.
    /// </summary>
    public async Task SendAsync(long? id,CancellationToken ct)
    {
        // Con ELRAVIA_UPDATE_PROBE=1 non si tenta alcun invio.
        if(Environment.GetEnvironmentVariable("ELRAVIA_UPDATE_PROBE")=="1")return;
        // Un solo invio alla volta: ciclo automatico e invio manuale non si sovrappongono.
        await gate.WaitAsync(ct);
        try
        {
            // Without an approved link and token, the method returns without recording anything.
            var settings=site.Get();if(settings.Status!="approved"||settings.Token is null)return;
            using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(15)};
            foreach(var sourceId in id is null?tracking.DueIds():[id.Value])
            {
                ct.ThrowIfCancellationRequested();
                // Se il collegamento cambia durante il ciclo, ci si ferma.
                var current=site.Get();
                if(current.LinkVersion!=settings.LinkVersion)return;
                // The job is built against the link version read at the start; a null job is
                // skipped.
                var job=tracking.Build(sourceId,settings.LinkVersion);if(job is null)continue;
                var confirmed=false;string? error=null;
                try{
                    using var request=new HttpRequestMessage(HttpMethod.Post,settings.SiteUrl.TrimEnd('/')+"/api/elravia-sync/repairs");
                    request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",settings.Token);
                    request.Content=new StringContent(job.Payload,Encoding.UTF8,"application/json");
                    using var response=await client.SendAsync(request,ct);
                    if(response.IsSuccessStatusCode){
                        var body=await response.Content.ReadAsStringAsync(ct);
                        using var parsed=JsonDocument.Parse(body);
                        // Confirmation needs ok:true and a revision equal to the job's: HTTP 200
                        // with revision 6 for a job at revision 7 is not confirmed.
                        confirmed=parsed.RootElement.TryGetProperty("ok",out var ok)&&ok.ValueKind==JsonValueKind.True&&parsed.RootElement.TryGetProperty("revision",out var revision)&&revision.TryGetInt64(out var confirmedRevision)&&confirmedRevision==job.Revision;
                    }
                    // The status code is included even when it was 200 but the body did not
                    // confirm.
                    if(!confirmed)error=$"Aggiornamento non confermato (HTTP {(int)response.StatusCode}). Verificare collegamento e delega Stato riparazioni.";
                }catch(Exception ex) when(ex is HttpRequestException or OperationCanceledException or JsonException or IOException)
                {error="Sito non raggiungibile o conferma non valida. Il gestionale riproverà automaticamente.";}
                // Both confirmed and failed sends are recorded, with the error text only for
                // failures.
                tracking.Complete(job,confirmed,error);
                // Al primo invio non confermato ci si ferma.
                if(!confirmed)return;
            }
        }
        finally{gate.Release();}
    }
}
