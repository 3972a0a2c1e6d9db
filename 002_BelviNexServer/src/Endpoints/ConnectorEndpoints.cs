/*
 * Registers two sets of connector routes. Operator routes go on the shared api group, and each one
 * is gated by a permission. Each passes the caller's principal to ConnectorStore, and writes also
 * pass the actor. Protocol routes live in their own /api/native-connector group. That group's
 * filter authenticates the connector key header before any handler runs, stores the resulting
 * agent in HttpContext.Items and marks the response no-store. Handlers read that agent back
 * through Agent and hand it to the store, so claiming, progress and results are tied to the
 * authenticated connector.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BelviNex.Server.Endpoints;

public static class ConnectorEndpoints
{
    public static void Map(WebApplication app, RouteGroupBuilder api)
    {
        // Listing agents needs TelecomEdit, while enrolling, revoking and setting the standard
        // offer need TerminalsManage.
        api.MapGet("/connectors/agents", (ConnectorStore s, RequestContext ctx) => s.Agents(ctx.RequirePrincipal()))
            .RequireOperator(Permission.TelecomEdit);
        api.MapPost("/connectors/agents", (ConnectorEnrollRequest r, ConnectorStore s, RequestContext ctx) => s.Enroll(r, ctx.RequirePrincipal(), ctx.Actor))
            .RequireOperator(Permission.TerminalsManage);
        api.MapPost("/connectors/agents/{id}/revoke", (string id, ConnectorStore s, RequestContext ctx) =>
            {
                s.Revoke(id, ctx.RequirePrincipal(), ctx.Actor);
                return Results.Ok(new { saved = true });
            })
            .RequireOperator(Permission.TerminalsManage);
        // A missing page query value falls back to page 1, while a missing store stays null and is
        // passed through as is.
        api.MapGet("/native-carriers/portal-customer-lookups", (string? store, int? page, ConnectorStore s, RequestContext ctx) =>
                s.Lookups(store, page ?? 1, ctx.RequirePrincipal()))
            .RequireOperator(Permission.TelecomEdit);
        api.MapPost("/native-carriers/portal-customer-lookups", (ConnectorLookupRequest r, ConnectorStore s, RequestContext ctx) =>
                s.CreateLookup(r, ctx.RequirePrincipal(), ctx.Actor))
            .RequireOperator(Permission.TelecomEdit);
        api.MapGet("/native-carriers/portal-customer-lookups/{id:long}", (long id, ConnectorStore s, RequestContext ctx) =>
                s.GetLookup(id, ctx.RequirePrincipal()))
            .RequireOperator(Permission.TelecomEdit);
        api.MapPost("/connectors/standard-offers", (ConnectorOfferPolicyRequest r, ConnectorStore s, RequestContext ctx) =>
            {
                s.SetStandardOffer(r, ctx.RequirePrincipal(), ctx.Actor);
                return Results.Ok(new { saved = true });
            })
            .RequireOperator(Permission.TerminalsManage);
        api.MapGet("/native-carriers/activations", (string? store, int? page, ConnectorStore s, RequestContext ctx) =>
                s.Activations(store, page ?? 1, ctx.RequirePrincipal()))
            .RequireOperator(Permission.TelecomEdit);
        api.MapPost("/native-carriers/activations", (ConnectorActivationRequest r, ConnectorStore s, RequestContext ctx) =>
                s.CreateActivation(r, ctx.RequirePrincipal(), ctx.Actor))
            .RequireOperator(Permission.TelecomEdit);
        api.MapGet("/native-carriers/activations/{id:long}/history", (long id, ConnectorStore s, RequestContext ctx) =>
                s.ActivationHistory(id, ctx.RequirePrincipal()))
            .RequireOperator(Permission.TelecomEdit);
        api.MapPost("/native-carriers/activations/{id:long}/reconcile", (long id, ConnectorReconcileRequest r, ConnectorStore s, RequestContext ctx) =>
                s.Reconcile(id, r, ctx.RequirePrincipal(), ctx.Actor))
            .RequireOperator(Permission.TelecomEdit);

        // The filter runs for every route in this group, the ping routes included, so Authenticate
        // is called even on requests whose handler never reads the agent.
        var protocol = app.MapGroup("/api/native-connector").AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            var store = http.RequestServices.GetRequiredService<ConnectorStore>();
            // FirstOrDefault yields null when the header is absent, and whatever Authenticate
            // returns for that case is what Agent later casts.
            http.Items["connector-agent"] = store.Authenticate(http.Request.Headers["X-Elravia-Connector-Key"].FirstOrDefault());
            http.Response.Headers.CacheControl = "no-store";
            return await next(ctx);
        });
        protocol.MapGet("/ping", static () => ProtocolPing());
        protocol.MapGet("/carrier/ping", static () => ProtocolPing());
        // Records the agent's report, then answers with the same payload as the ping routes.
        protocol.MapPost("/carrier/heartbeat", (ConnectorHeartbeat r, ConnectorStore s, HttpContext ctx) =>
        {
            s.Heartbeat(Agent(ctx), r);
            return ProtocolPing();
        });
        // agentId, store and portal are non-nullable query values, so minimal API binding rejects
        // a request missing any of them; the claimed job is wrapped as job in the response.
        protocol.MapGet("/carrier/customer-lookups/next", (string agentId, string store, string portal, ConnectorStore s, HttpContext ctx) =>
                new { job = s.ClaimLookup(Agent(ctx), agentId, store, portal) });
        protocol.MapPost("/carrier/customer-lookups/{id:long}/progress", (long id, ConnectorProgress r, ConnectorStore s, HttpContext ctx) =>
            {
                s.LookupProgress(id, Agent(ctx), r);
                return Results.Ok(new { saved = true });
            });
        protocol.MapPost("/carrier/customer-lookups/{id:long}/result", (long id, ConnectorLookupResult r, ConnectorStore s, HttpContext ctx) =>
            {
                s.LookupResult(id, Agent(ctx), r);
                return Results.Ok(new { saved = true });
            });
        protocol.MapGet("/carrier/activations/next", (string agentId, string store, ConnectorStore s, HttpContext ctx) =>
                new { activation = s.ClaimActivation(Agent(ctx), agentId, store), wizards = (object?)null });
        protocol.MapPost("/carrier/activations/{id:long}/progress", (long id, ConnectorActivationProgress r, ConnectorStore s, HttpContext ctx) =>
            {
                s.ActivationProgress(id, Agent(ctx), r);
                return Results.Ok(new { saved = true });
            });
    }

    /// <summary>
    /// Only valid inside the protocol group, where the filter has already set the connector-agent
    /// item; the ! only silences the nullable warning and checks nothing.
    /// </summary>
    internal static ConnectorStore.Agent Agent(HttpContext context) => (ConnectorStore.Agent)context.Items["connector-agent"]!;

    /// <summary>
    /// Shared by both ping routes and the heartbeat; serverVersion comes from the assembly's
    /// informational version.
    /// </summary>
    internal static object ProtocolPing() => new
    {
        connected = true,
        serverVersion = ServerInfo.Version,
        protocolVersion = "elravia-native-connectors-v1",
        capabilities = new[] { "customer-lookups-v1", "next-activation-journal-v1" }
    };
}
