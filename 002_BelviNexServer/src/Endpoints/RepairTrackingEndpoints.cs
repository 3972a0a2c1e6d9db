/*
 * Exposes a repair's tracking data under /repairs/{id}/tracking. Reads go straight to
 * RepairTrackingStore. The save and sync routes push the tracking through RepairTrackingService
 * and then read it back, so the response reflects the state after the send.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BelviNex.Server.Endpoints
{
    /// <summary>Tracciamento remoto della riparazione: lettura, salvataggio e invio
    /// tramite <see cref="RepairTrackingService"/>. Protetta da
    /// <c>RequireOperator</c> + permesso per le modifiche.</summary>
    public static class RepairTrackingEndpoints
    {
        public static void Map(RouteGroupBuilder api)
        {
            RouteGroupBuilder g = api.MapGroup("/repairs/{id:long}/tracking");

            // Reading requires only RequireOperator() with no permission, unlike the two write
            // routes, which need RepairsEdit.
            g.MapGet("", (long id, RepairTrackingStore store, RequestContext ctx) =>
                store.Get(id, ctx.RequirePrincipal()))
             .RequireOperator();

            g.MapPut("", async (long id, RepairTrackingRequest request,
                RepairTrackingStore store, RepairTrackingService sync, RequestContext ctx, CancellationToken ct) =>
            {
                // Saving comes before the send so that SendAsync works on the newly stored data.
                store.Save(id, request, ctx.RequirePrincipal(), ctx.Actor);
                await sync.SendAsync(id, ct);
                return Results.Ok(store.Get(id, ctx.RequirePrincipal()));
            }).RequireOperator(Permission.RepairsEdit);

            g.MapPost("/sync", async (long id, RepairTrackingStore store,
                RepairTrackingService sync, RequestContext ctx, CancellationToken ct) =>
            {
                // The result is discarded; the call makes the lookup for this id and principal run
                // before any send is attempted.
                store.Get(id, ctx.RequirePrincipal());
                await sync.SendAsync(id, ct);
                return Results.Ok(store.Get(id, ctx.RequirePrincipal()));
            }).RequireOperator(Permission.RepairsEdit);
        }
    }
}
