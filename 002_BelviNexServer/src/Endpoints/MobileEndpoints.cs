/*
 * Maps the /mobile routes that let a terminal session read or change whether push alerts are
 * enabled for its device and fetch its alert inbox.
 */
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;

namespace BelviNex.Server.Endpoints;

public static class MobileEndpoints
{
    public static void Map(Microsoft.AspNetCore.Routing.RouteGroupBuilder api)
    {
        var g = api.MapGroup("/mobile");
        // Reports separately whether Apple push is configured on the server and whether this
        // session has alerts enabled.
        g.MapGet("/push", (MobilePushStore store, ApplePushOptions options, RequestContext ctx)
            => Results.Ok(new { applePushConfigured = options.Configured, enabledForDevice = store.Enabled(ctx.Session.Session) })
            ).RequireTerminal().RequireOperator(BelviNex.Core.Security.Permission.MobileAlertsReceive);
        g.MapPost("/push", (MobilePushStore.Registration request,
            MobilePushStore store,
            ApplePushOptions options,
            RequestContext ctx) =>
        {
            store.Register(request, ctx.Session.Session, ctx.RequirePrincipal());
            // Registration succeeds even when Apple push is not configured, and the reply shows
            // that state.
            return Results.Ok(new { applePushConfigured = options.Configured, enabledForDevice = true });
        }).RequireTerminal().RequireOperator(BelviNex.Core.Security.Permission.MobileAlertsReceive);
        // Disabling requires only an operator, not MobileAlertsReceive, so a session without that
        // permission can still switch alerts off.
        g.MapDelete("/push", (MobilePushStore store, RequestContext ctx) =>
        {
            store.Disable(ctx.Session.Session);
            return Results.NoContent();
        }).RequireTerminal().RequireOperator();
        // after defaults to 0 when omitted.
        g.MapGet("/events", (long? after, MobilePushStore store, RequestContext ctx) =>
            Results.Ok(store.Inbox(ctx.RequirePrincipal(), after ?? 0))).RequireTerminal().RequireOperator(BelviNex.Core.Security.Permission.MobileAlertsReceive);
    }
}
