/*
 * Maps the sales routes under /sales and the cash-desk routes under /cash, delegating to
 * SalesStore and FiscalStore. Site scoping happens at the endpoint. Callers with SalesViewAllSites
 * may choose a site, while others are pinned to their own. Internal registrations are shown or
 * returned only to holders of SalesInternalSca. Mutating routes pass the principal and actor into
 * the store, and each route is gated through RequireOperator with its own Permission.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;

namespace BelviNex.Server.Endpoints;

/// <summary>
/// Endpoint delle vendite e di cassa: la registrazione, gli stati terminali,
/// la riconciliazione fiscale e le chiusure cassa.
/// </summary>
public static class SalesEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var g = api.MapGroup("/sales");

        g.MapGet("", (string? siteCode, string? from, string? to, long? customerId,
                string? q, string? status, int? page, int? pageSize, SalesStore store, RequestContext ctx) =>
        {
            Principal p = ctx.RequirePrincipal();
            // With SalesViewAllSites the caller's siteCode, which may be null, is used as given;
            // without it, the query is forced to the caller's own site.
            string scope = p.Has(Permission.SalesViewAllSites) ? siteCode : p.SiteCode;
            // Whether internal registrations appear in results depends only on the
            // SalesInternalSca permission, not on site.
            bool showInternal = p.Has(Permission.SalesInternalSca);
            return Results.Ok(store.Search(new SalesQuery(scope, from, to, customerId, q, status,
                page ?? 1, pageSize ?? 50, showInternal)));
        }).RequireOperator();

        g.MapGet("/{id:long}", (long id, SalesStore store, RequestContext ctx) =>
        {
            SaleDto sale = store.Get(id) ?? throw new NotFoundException("Vendita non trovata.");
            // The site check runs first. A sale whose DocumentType is "registrazione_interna" then
            // also needs SalesInternalSca, so seeing its site is not enough to read it.
            ctx.RequirePrincipal().RequireSite(sale.SiteCode);
            if (sale.DocumentType == "registrazione_interna")
            {
                ctx.RequirePrincipal().Require(Permission.SalesInternalSca);
            }
            return Results.Ok(sale);
        }).RequireOperator();

        g.MapPost("", (SaleCreateRequest request, SalesStore store, RequestContext ctx) =>
            Results.Created("", store.Create(request, ctx.RequirePrincipal(), ctx.Actor)))
            .RequireOperator(Permission.SalesCreate);

        g.MapPost("/{id:long}/cancel", (long id, SaleCancelRequest request, SalesStore store, RequestContext ctx) =>
            Results.Ok(store.Cancel(id, request, ctx.RequirePrincipal(), ctx.Actor)))
            .RequireOperator(Permission.SalesCancel);

        g.MapPost("/{id:long}/return", (long id, SaleReturnRequest request, SalesStore store, RequestContext ctx) =>
            Results.Ok(store.Return(id, request, ctx.RequirePrincipal(), ctx.Actor)))
            .RequireOperator(Permission.SalesReturn);

        // Begin, result and reconcile all go to FiscalStore under the same SalesCreate permission
        // as creating a sale.
        g.MapPost("/{id:long}/fiscal/begin", (long id, FiscalStore store, RequestContext ctx) =>
            Results.Ok(store.Begin(id, ctx.RequirePrincipal(), ctx.Actor)))
            .RequireOperator(Permission.SalesCreate);

        g.MapPost("/{id:long}/fiscal/result", (long id, FiscalResultRequest request, FiscalStore store, RequestContext ctx) =>
            Results.Ok(store.Result(id, request, ctx.RequirePrincipal(), ctx.Actor)))
            .RequireOperator(Permission.SalesCreate);

        g.MapPost("/{id:long}/fiscal/reconcile", (long id, FiscalReconcileRequest request, FiscalStore store, RequestContext ctx) =>
            Results.Ok(store.Reconcile(id, request, ctx.RequirePrincipal(), ctx.Actor)))
            .RequireOperator(Permission.SalesCreate);

        var cash = api.MapGroup("/cash");

        // Returns a fixed object with schema 1 and reads no store.
        cash.MapGet("/capabilities", () => Results.Ok(new
        {
            schema = 1
        })).RequireOperator();

        cash.MapGet("/summary", (string? siteCode, string? date, SalesStore store,
            RequestContext ctx, IClock clock) =>
        {
            Principal principal = ctx.RequirePrincipal();
            // Without a siteCode the caller's own site is used. The resolved site then goes
            // through RequireSite, so an explicit site and the default are checked the same way.
            string site = siteCode ?? principal.SiteCode;
            principal.RequireSite(site);
            // The date defaults to today from the injected clock, and the internal-registration
            // flag follows SalesInternalSca as in the sales search.
            return Results.Ok(store.CashSummary(site, date ?? Iso.Today(clock),
                principal.Has(Permission.SalesInternalSca)));
        }).RequireOperator(Permission.CashClosure);

        cash.MapPost("/close", (CashClosureRequest request, SalesStore store, RequestContext ctx) =>
            Results.Ok(store.Close(request, ctx.RequirePrincipal(), ctx.Actor)))
            .RequireOperator(Permission.CashClosure);

        cash.MapGet("/closures", (string? siteCode, string? from, string? to, SalesStore store, RequestContext ctx) =>
        {
            Principal p = ctx.RequirePrincipal();
            // Applies the same site scoping as the sales search: only holders of SalesViewAllSites
            // may pick the site.
            return Results.Ok(store.Closures(p.Has(Permission.SalesViewAllSites) ? siteCode : p.SiteCode, from, to));
        }).RequireOperator(Permission.CashClosure);
    }
}
