/*
 * Maps the /site-sync routes in three groups: a pass-through to the site's admin API via
 * SiteSyncService, admin-only configuration and pairing of the link, and admin-only inspection and
 * handling of the outbound queue plus a bootstrap snapshot. The configuration, queue and snapshot
 * handlers call Admin first, which rejects non-administrators with ForbiddenException before any
 * store or service work, and they pass the returned principal on. The two adapter routes skip
 * Admin and carry no permission; they forward the principal to SiteAdminAsync instead.
 */
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BelviNex.Server.Endpoints
{
    /// <summary>Endpoint della sincronizzazione con il sito: inoltro verso l'API di
    /// amministrazione del sito, configurazione e <b>pairing</b>, <b>coda outbound</b>
    /// e <b>snapshot di bootstrap</b>; la gestione è riservata all'<b>amministratore</b>.</summary>
    public static class SiteSyncEndpoints
    {
        public static void Map(RouteGroupBuilder api)
        {
            RouteGroupBuilder g = api.MapGroup("/site-sync");

            // --- adapter outbound ---
            g.MapGet("/admin/{scope}", async (string scope, SiteSyncService sync,
                RequestContext ctx, CancellationToken ct) =>
            {
                (int status, string json) = await sync.SiteAdminAsync(
                    scope, null, ctx.RequirePrincipal(), ct);
                // The status code and JSON text come from the service unchanged, so a 404 returned
                // by SiteAdminAsync reaches the client as a 404 with that body.
                return Results.Content(json, "application/json", statusCode: status);
            }).RequireOperator();

            // The POST variant forwards the request body as a JsonElement, where the GET passes
            // null.
            g.MapPost("/admin/{scope}", async (string scope, JsonElement body, SiteSyncService sync,
                RequestContext ctx, CancellationToken ct) =>
            {
                (int status, string json) = await sync.SiteAdminAsync(
                    scope, body, ctx.RequirePrincipal(), ct);
                return Results.Content(json, "application/json", statusCode: status);
            }).RequireOperator();

            // --- configurazione (admin) ---
            g.MapGet("", (SiteSyncService sync, RequestContext ctx) =>
            {
                // Admin's return value is discarded here; the call only enforces the administrator
                // check before the status is read.
                Admin(ctx);
                return Results.Ok(sync.Status());
            }).RequireOperator(Permission.SiteSettingsEdit);

            g.MapPut("/settings", (SiteSyncSettingsRequest request, SiteSyncStore store,
                SiteSyncService sync, RequestContext ctx) =>
            {
                // The settings are saved first, then the fresh status is returned so the caller
                // sees the result of the change.
                store.SaveSettings(request, Admin(ctx));
                return Results.Ok(sync.Status());
            }).RequireOperator(Permission.SiteSettingsEdit);

            g.MapPost("/pair", async (SiteSyncPairRequest request, SiteSyncService sync,
                RequestContext ctx, CancellationToken ct) =>
            {
                SiteSyncStatusDto status = await sync.PairAsync(request, Admin(ctx), ct);
                return Results.Ok(status);
            }).RequireOperator(Permission.SiteSettingsEdit);

            g.MapPost("/check", async (SiteSyncService sync, RequestContext ctx, CancellationToken ct) =>
            {
                SiteSyncStatusDto status = await sync.CheckApprovalAsync(Admin(ctx), ct);
                return Results.Ok(status);
            }).RequireOperator(Permission.SiteSettingsEdit);

            g.MapPost("/send", async (SiteSyncService sync, RequestContext ctx, CancellationToken ct) =>
            {
                // Only the administrator's OperatorId is passed to the send, not the whole
                // principal.
                SiteSyncSendResultDto result = await sync.SendAsync(
                    Admin(ctx).OperatorId, ct);
                return Results.Ok(result);
            }).RequireOperator(Permission.SiteSettingsEdit);

            g.MapPost("/unlink", (SiteSyncStore store, SiteSyncService sync, RequestContext ctx) =>
            {
                // Unlink runs before Status, so the returned status is read after the link is
                // removed.
                store.Unlink(Admin(ctx));
                return Results.Ok(sync.Status());
            }).RequireOperator(Permission.SiteSettingsEdit);

            // --- coda outbound ---
            g.MapGet("/outbox", (int? page, int? pageSize, SiteSyncOutboxStore outbox, RequestContext ctx) =>
                outbox.List(Admin(ctx), page ?? 1, pageSize ?? 50))
             .RequireOperator(Permission.SiteSettingsEdit);

            // The payload is returned as a raw JSON string without being serialized again.
            g.MapGet("/outbox/{id:long}/payload", (long id, SiteSyncOutboxStore outbox, RequestContext ctx) =>
                Results.Content(outbox.Payload(id, Admin(ctx)), "application/json"))
             .RequireOperator(Permission.SiteSettingsEdit);

            g.MapGet("/outbox/{id:long}/attempts", (long id, SiteSyncOutboxStore outbox, RequestContext ctx) =>
                outbox.Attempts(id, Admin(ctx)))
             .RequireOperator(Permission.SiteSettingsEdit);

            g.MapPost("/outbox/{id:long}/retry", async (long id, SiteSyncRetryRequest request,
                SiteSyncService sync, RequestContext ctx, CancellationToken ct) =>
            {
                SiteSyncSendResultDto result = await sync.RetryAsync(id, request, Admin(ctx), ct);
                return Results.Ok(result);
            }).RequireOperator(Permission.SiteSettingsEdit);

            // Resolve receives both the checked administrator principal and ctx.Actor.
            g.MapPost("/outbox/{id:long}/resolve", (long id, SiteSyncResolveRequest request,
                SiteSyncOutboxStore outbox, RequestContext ctx) =>
                outbox.Resolve(id, request, Admin(ctx), ctx.Actor))
             .RequireOperator(Permission.SiteSettingsEdit);

            // --- snapshot di bootstrap ---
            g.MapGet("/snapshot", (SiteSyncStore store, RequestContext ctx) =>
            {
                // The administrator check runs before Build, so a non-admin never triggers
                // snapshot construction.
                Admin(ctx);
                SiteSyncStore.Built built = store.Build();
                // Only the Json member of the built snapshot goes into the response.
                return Results.Content(built.Json, "application/json");
            }).RequireOperator(Permission.SiteSettingsEdit);
        }

        /// <summary>Richiede il Principal e solleva <see cref="ForbiddenException"/> se non è
        /// l'amministratore.</summary>
        static Principal Admin(RequestContext ctx)
        {
            // The principal is resolved first, then IsAdmin is tested. When IsAdmin is false a
            // ForbiddenException is thrown, so any caller that reaches the return holds an
            // administrator principal.
            Principal principal = ctx.RequirePrincipal();
            if (!principal.IsAdmin)
            {
                throw new ForbiddenException(
                    "La sincronizzazione con il sito è riservata all'amministratore.");
            }
            return principal;
        }
    }
}
