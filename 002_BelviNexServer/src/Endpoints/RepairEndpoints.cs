/*
 * Maps the repair HTTP routes under /repairs onto the given API group, and each handler forwards
 * its work to RepairStore. Every handler except the suggestions lookup gets the caller's principal
 * from RequestContext and passes it on, along with the actor where the store needs one. Site
 * scoping for listing and single reads is decided here. Writes leave their checks to the store.
 * Delivery is routed to SalesStore instead. Each route is gated with RequireOperator, most of them
 * with a specific Permission.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;

namespace BelviNex.Server.Endpoints;

/// <summary>
/// Endpoint delle riparazioni.
/// </summary>
public static class RepairEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var g = api.MapGroup("/repairs");

        g.MapGet("", (string? siteCode, string? status, string? q, long? customerId, bool? activeOnly,
            int? page, int? pageSize, RepairStore store, RequestContext ctx) =>
        {
            Principal p = ctx.RequirePrincipal();
            // Non-admins are always scoped to their own site and the siteCode parameter is
            // ignored; an admin who sends no siteCode passes a null scope.
            string? scope = p.IsAdmin ? siteCode : p.SiteCode;
            // When activeOnly is absent, it defaults to true only if no status is given; for
            // example, ?status=closed alone yields activeOnly false. Paging defaults to page 1
            // with 50 rows.
            return Results.Ok(store.Search(new RepairsQuery(scope, status, q, customerId,
                activeOnly ?? string.IsNullOrEmpty(status), page ?? 1, pageSize ?? 50)));
        }).RequireOperator();

        g.MapGet("/suggestions", (string? field, string? brand, string? q, RepairStore store) =>
            Results.Ok(store.Suggestions(field, brand, q))).RequireOperator();

        g.MapGet("/{id:long}", (long id, RepairStore store, RequestContext ctx) =>
        {
            // The existence check runs before the site check, so an unknown id yields not found
            // whatever the caller's site.
            RepairDto repair = store.Get(id) ?? throw new NotFoundException("Riparazione non trovata.");
            Principal p = ctx.RequirePrincipal();
            // A non-admin passes if either the owning site or the current site matches, so a
            // repair moved between sites stays readable from both.
            if (!p.IsAdmin && p.SiteCode != repair.SiteCode && p.SiteCode != repair.CurrentSiteCode)
            {
                // riparazione di un’altra sede: lettura vietata
                throw new ForbiddenException("Riparazione di un’altra sede.");
            }
            return Results.Ok(repair);
        }).RequireOperator();

        // The Created result carries an empty location.
        g.MapPost("", (RepairCreateRequest request, RepairStore store, RequestContext ctx) =>
            Results.Created("", store.Create(request, ctx.RequirePrincipal(), ctx.Actor)))
            .RequireOperator(Permission.RepairsCreate);

        g.MapPut("/{id:long}", (long id, RepairUpdateRequest request, RepairStore store, RequestContext ctx) =>
            Results.Ok(store.Update(id, request, ctx.RequirePrincipal(), ctx.Actor)))
            .RequireOperator(Permission.RepairsEdit);

        // Delivery is handled by SalesStore and requires SalesCreate rather than RepairsEdit.
        g.MapPost("/{id:long}/deliver", (long id, RepairDeliveryRequest request, SalesStore store, RequestContext ctx) =>
            Results.Ok(store.DeliverRepair(id, request, ctx.RequirePrincipal(), ctx.Actor)))
            .RequireOperator(Permission.SalesCreate);

        g.MapPost("/{id:long}/parts", (long id, RepairPartRequest request, RepairStore store, RequestContext ctx) =>
            Results.Ok(store.AddPart(id, request, ctx.RequirePrincipal(), ctx.Actor)))
            .RequireOperator(Permission.RepairsEdit);

        // The target status arrives as a raw path segment and is handed to the store unchecked
        // here.
        g.MapPost("/{id:long}/parts/{partId:long}/{status}", (long id, long partId, string status,
            RepairStore store, RequestContext ctx) =>
            Results.Ok(store.SetPartStatus(id, partId, status, ctx.RequirePrincipal(), ctx.Actor)))
            .RequireOperator(Permission.RepairsEdit);

        g.MapGet("/{id:long}/secrets", (long id, RepairStore store, RequestContext ctx) =>
        {
            RepairSecretsDto? secrets = store.ReadSecrets(id, ctx.RequirePrincipal(), ctx.Actor);
            // A null result from the store becomes 204 No Content, not 404.
            return secrets is null ? Results.NoContent() : Results.Ok(secrets);
        }).RequireOperator(Permission.RepairsSecretsView);
    }
}
