/*
 * Calls the repair status sync for all due items once a minute for the lifetime of the host.
 * Cancellation at shutdown ends the loop. Any other failure is logged and retried on the next
 * tick.
 */
using Microsoft.Extensions.Hosting;

namespace BelviNex.Server.Services;

public sealed class RepairTrackingBackgroundService(RepairTrackingService sync,ILogger<RepairTrackingBackgroundService> logger):BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer=new PeriodicTimer(TimeSpan.FromMinutes(1));
        while(await timer.WaitForNextTickAsync(stoppingToken))
        {try{await sync.SendAsync(null,stoppingToken);}catch(OperationCanceledException) when(stoppingToken.IsCancellationRequested){return;}catch{logger.LogWarning("Aggiornamento stati riparazione non completato; nuovo tentativo al prossimo ciclo.");}}
    }
}
