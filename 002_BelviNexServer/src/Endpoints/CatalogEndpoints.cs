/*
 * Exposes the catalog, stock and pricing HTTP API as minimal-API routes that hand each request to
 * CatalogStore, StockStore or TransportStore and shape the result. Every route is gated with
 * RequireOperator, some with an extra Permission argument, and many handlers also check the
 * principal from RequestContext for site access or finer permissions before calling a store. Cost
 * data is returned only to principals holding CostsView; for others the handlers strip or null
 * cost fields after the store call. Writes pass ctx.Actor to the store.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BelviNex.Server.Endpoints;

/// <summary>Catalog, stock, pricing and transport endpoints.</summary>
public static class CatalogEndpoints
{
    /// <summary>
    /// Registers all routes on the given group; call once while building the app, since each call
    /// adds the same routes again.
    /// </summary>
    public static void Map(RouteGroupBuilder api)
    {
        // includeInactive defaults to false when the query string omits it.
        api.MapGet("/vat-codes", (CatalogStore s, bool? includeInactive) => Results.Ok(s.VatCodes(includeInactive ?? false)))
            .RequireOperator();
        // The route's code replaces any Code in the body through the record copy, so the URL
        // decides which VAT code is written.
        api.MapPut("/vat-codes/{code}", (string code, VatCodeDto request, CatalogStore s, RequestContext ctx) =>
                Results.Ok(s.UpsertVatCode(request with { Code = code }, ctx.Actor)))
            .RequireOperator(Permission.PricesEdit);

        api.MapGet("/categories", (CatalogStore s) => Results.Ok(s.CategoryTree())).RequireOperator();
        // Passes null as the id where the PUT route below passes the route id; both share
        // UpsertCategory. Created is returned with an empty location.
        api.MapPost("/categories", (CategoryUpsertRequest request, CatalogStore s, RequestContext ctx) =>
                Results.Created("", s.UpsertCategory(null, request, ctx.Actor)))
            .RequireOperator(Permission.ProductsEdit);
        api.MapPut("/categories/{id:long}", (long id, CategoryUpsertRequest request, CatalogStore s, RequestContext ctx) =>
                Results.Ok(s.UpsertCategory(id, request, ctx.Actor)))
            .RequireOperator(Permission.ProductsEdit);

        api.MapGet("/price-lists", (CatalogStore s) => Results.Ok(s.PriceLists())).RequireOperator();

        var products = api.MapGroup("/products");
        // Unset filters get defaults here: active true, site from the caller's own SiteCode, page
        // 1 and page size 100, so a bare request lists only active products at the caller's site.
        products.MapGet("", (string? q, long? categoryId, string? kind, bool? active, bool? lowStock, string? siteCode,
                int? page, int? pageSize, CatalogStore s, RequestContext ctx) =>
            {
                var principal = ctx.RequirePrincipal();
                Page<ProductDto> result = s.Search(new ProductsQuery(q, categoryId, kind, active ?? true, lowStock,
                    siteCode ?? principal.SiteCode, page ?? 1, pageSize ?? 100));
                // Without CostsView each item goes through HideCosts; the page record is copied so
                // paging fields stay as returned.
                return Results.Ok(principal.Has(Permission.CostsView) ? result
                    : result with { Items = result.Items.Select(CatalogStore.HideCosts).ToList() });
            })
            .RequireOperator(Permission.StockView);
        products.MapGet("/next-code", (CatalogStore s) => Results.Ok(new { code = s.NextProductCode() }))
            .RequireOperator();
        // Resolves a scanned code in two steps: product code or barcode first, then a serial unit.
        // The reply always has both product and serial keys, one of which may be null.
        products.MapGet("/lookup/{code}", (string code, CatalogStore s, StockStore stock, RequestContext ctx) =>
        {
            var principal = ctx.RequirePrincipal();
            ProductDto? product = s.FindByCodeOrBarcode(code);
            if (product is not null)
            {
                return Results.Ok(new
                {
                    product = principal.Has(Permission.CostsView) ? product : CatalogStore.HideCosts(product),
                    serial = (SerialUnitDto?)null
                });
            }

            // Reached only when no product matched; a serial hit reports its owning product too.
            SerialUnitDto? serial = stock.FindSerial(code);
            if (serial is null)
            {
                // Neither lookup matched, so a 404 with error code not_found is returned.
                return Results.NotFound(new ApiError($"Nessun articolo o IMEI corrisponde a {code}.", null, "not_found"));
            }

            // The owning product can be missing, in which case product is null while the serial is
            // still returned.
            ProductDto? owner = s.GetDto(serial.ProductId);
            return Results.Ok(new
            {
                product = owner is null ? null : principal.Has(Permission.CostsView) ? owner : CatalogStore.HideCosts(owner),
                serial = principal.Has(Permission.CostsView) ? serial : serial with { PurchaseCostCents = null }
            });
        }).RequireOperator();
        products.MapGet("/{id:long}", (long id, CatalogStore s, RequestContext ctx) =>
        {
            // A missing id becomes a NotFoundException rather than a null body.
            ProductDto dto = s.GetDto(id) ?? throw new NotFoundException("Articolo non trovato.");
            return Results.Ok(ctx.RequirePrincipal().Has(Permission.CostsView) ? dto : CatalogStore.HideCosts(dto));
        }).RequireOperator();
        products.MapPost("", (ProductUpsertRequest request, CatalogStore s, RequestContext ctx) =>
        {
            var principal = ctx.RequirePrincipal();
            // The CostsView flag is handed to Create so the store can decide what to do with cost
            // fields in the request.
            return Results.Created("", s.Create(request, ctx.Actor, principal.Has(Permission.CostsView)));
        }).RequireOperator(Permission.ProductsEdit);
        products.MapPut("/{id:long}", (long id, ProductUpsertRequest request, CatalogStore s, RequestContext ctx) =>
        {
            var principal = ctx.RequirePrincipal();
            // Update gets both the CostsView and PricesEdit flags, so one ProductsEdit route
            // serves callers with different rights over costs and prices.
            return Results.Ok(s.Update(id, request, ctx.Actor, principal.Has(Permission.CostsView),
                principal.Has(Permission.PricesEdit)));
        }).RequireOperator(Permission.ProductsEdit);

        var stock = api.MapGroup("/stock");
        // Fixed value reporting version 1 of the stock API to clients.
        stock.MapGet("/capabilities", () => Results.Ok(new { version = 1 })).RequireOperator();
        stock.MapGet("/inventory-snapshot/{id:long}", (long id, string siteCode, StockStore s, RequestContext ctx) =>
        {
            // Site access is checked before the snapshot is read; siteCode is a required query
            // value.
            ctx.RequirePrincipal().RequireSite(siteCode);
            return Results.Ok(s.InventorySnapshot(id, siteCode));
        }).RequireOperator(Permission.StockInventory);
        stock.MapPost("/adjust", (StockAdjustRequest request, StockStore s, RequestContext ctx) =>
        {
            var principal = ctx.RequirePrincipal();
            principal.RequireSite(request.SiteCode);
            // Movements carico and reso always count as increases; rettifica counts only when
            // QuantityDelta is above zero. Any other type, or rettifica with delta 0 or -3, needs
            // StockDecrease instead.
            bool isIncrease = request.MovementType is "carico" or "reso"
                || (request.MovementType == "rettifica" && request.QuantityDelta > 0);
            principal.Require(isIncrease ? Permission.StockIncrease : Permission.StockDecrease);
            // Supplying a unit cost also needs CostsView, on top of the increase or decrease
            // permission.
            if (request.UnitCostCents.HasValue)
            {
                principal.Require(Permission.CostsView);
            }

            return Results.Ok(s.Adjust(request, ctx.Actor));
        }).RequireOperator();
        // Transfers are not applied here; they become a TransportStore.Start call with kind
        // articolo. A missing RequestId throws ValidationException while the arguments are built,
        // before the principal is fetched or Start runs.
        stock.MapPost("/transfer", (StockTransferRequest request, TransportStore transport, RequestContext ctx) =>
            Results.Ok(transport.Start(new TransportCreateRequest(
                "articolo",
                request.ProductId,
                request.FromSiteCode,
                request.ToSiteCode,
                request.Quantity,
                request.RequestId ?? throw new ValidationException("Aggiorna il client e usa Trasporti fra sedi per partenza e ricezione."),
                request.SerialUnitId,
                request.Reason
            ), ctx.RequirePrincipal(), ctx.Actor))).RequireOperator(Permission.StockTransfer);
        stock.MapPost("/inventory", (InventoryCountRequest request, StockStore s, RequestContext ctx) =>
        {
            // Site access is checked against the counted site before the inventory is applied.
            ctx.RequirePrincipal().RequireSite(request.SiteCode);
            return Results.Ok(s.Inventory(request, ctx.Actor));
        }).RequireOperator(Permission.StockInventory);
        stock.MapGet("/movements", (long? productId, string? siteCode, string? from, string? to, int? limit,
            StockStore s, RequestContext ctx) =>
            {
                var principal = ctx.RequirePrincipal();
                // With no siteCode, admins pass null to Movements while others are scoped to their
                // own site; an explicit siteCode is passed as given. Limit defaults to 500.
                IReadOnlyList<StockMovementDto> result = s.Movements(productId, siteCode ?? (principal.IsAdmin ? null : principal.SiteCode), from, to, limit ?? 500);
                // Without CostsView each movement is copied with UnitCostCents set to null.
                return Results.Ok(principal.Has(Permission.CostsView) ? result
                    : result.Select(m => m with { UnitCostCents = null }).ToList());
            })
            .RequireOperator(Permission.StockView);
        stock.MapGet("/serials", (long? productId, string? siteCode, string? status, string? q, int? limit,
            StockStore s, RequestContext ctx) =>
            {
                // No site default here, unlike movements; limit defaults to 500.
                IReadOnlyList<SerialUnitDto> result = s.SerialUnits(productId, siteCode, status, q, limit ?? 500);
                return Results.Ok(ctx.RequirePrincipal().Has(Permission.CostsView) ? result
                    : result.Select(item => item with { PurchaseCostCents = null }).ToList());
            })
            .RequireOperator(Permission.StockView);
        stock.MapPost("/serials", (SerialUnitCreateRequest request, StockStore s, RequestContext ctx) =>
        {
            var principal = ctx.RequirePrincipal();
            // The route needs StockIncrease, plus site access and, when a purchase cost is given,
            // CostsView.
            principal.RequireSite(request.SiteCode);
            if (request.PurchaseCostCents.HasValue)
            {
                principal.Require(Permission.CostsView);
            }

            return Results.Created("", s.CreateSerial(request, ctx.Actor));
        }).RequireOperator(Permission.StockIncrease);
        stock.MapGet("/value", (string? siteCode, StockStore s, RequestContext ctx) =>
        {
            var principal = ctx.RequirePrincipal();
            // Falls back to the caller's site when none is given; the same site feeds both
            // StockValue and LowStockCount.
            string site = siteCode ?? principal.SiteCode;
            (long cost, long retail, double units) = s.StockValue(site);
            return Results.Ok(new
            {
                siteCode = site,
                units,
                retailCents = retail,
                costCents = principal.Has(Permission.CostsView) ? cost : (long?)null,
                lowStock = s.LowStockCount(site)
            });
        }).RequireOperator(Permission.StockView);

        var pricing = api.MapGroup("/pricing");
        // Rules come back as domain objects and are mapped with CatalogStore.ToDto; inactive ones
        // are left out unless requested.
        pricing.MapGet("/rules", (bool? includeInactive, CatalogStore s) =>
                Results.Ok(s.MarkupRules(includeInactive ?? false).Select(CatalogStore.ToDto)))
            .RequireOperator(Permission.PricesEdit);
        // Same null-id versus route-id split as categories, with SaveMarkupRule shared by create
        // and update.
        pricing.MapPost("/rules", (MarkupRuleUpsertRequest request, CatalogStore s, RequestContext ctx) =>
                Results.Created("", CatalogStore.ToDto(s.SaveMarkupRule(null, request, ctx.Actor))))
            .RequireOperator(Permission.PricesEdit);
        pricing.MapPut("/rules/{id:long}", (long id, MarkupRuleUpsertRequest request, CatalogStore s, RequestContext ctx) =>
                Results.Ok(CatalogStore.ToDto(s.SaveMarkupRule(id, request, ctx.Actor))))
            .RequireOperator(Permission.PricesEdit);
        // Suggest reads rules only and writes nothing, so no actor is passed.
        pricing.MapPost("/suggest", (PriceSuggestRequest request, CatalogStore s) => Results.Ok(s.Suggest(request)))
            .RequireOperator(Permission.PricesEdit);
    }
}
