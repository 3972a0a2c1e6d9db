/*
 * Registers the price-batch routes under /pricing/batches. Each route is a thin handler that
 * resolves the caller's principal from RequestContext, delegates to PriceBatchStore and returns
 * the store's result as 200 OK. Every route carries the same
 * RequireOperator(Permission.PricesEdit) requirement. The write actions (preview, apply and
 * cancel) also pass ctx.Actor to the store.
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
    /// <summary>Endpoint del <b>Lotto di prezzi</b> (variazioni di listino massive).</summary>
    public static class PriceBatchEndpoints
    {
        public static void Map(RouteGroupBuilder api)
        {
            RouteGroupBuilder g = api.MapGroup("/pricing/batches");

            // When the paging parameters are omitted, they default to page 1 and 50 items, and the
            // values go to the store unchanged.
            g.MapGet("", (int? page, int? pageSize, PriceBatchStore store, RequestContext ctx) =>
                Results.Ok(store.List(ctx.RequirePrincipal(), page ?? 1, pageSize ?? 50)))
             .RequireOperator(Permission.PricesEdit);

            g.MapPost("/preview", (PriceBatchPreviewRequest r, PriceBatchStore store, RequestContext ctx) =>
                Results.Ok(store.Preview(r, ctx.RequirePrincipal(), ctx.Actor)))
             .RequireOperator(Permission.PricesEdit);

            g.MapGet("/{id:long}", (long id, PriceBatchStore store, RequestContext ctx) =>
                Results.Ok(store.Get(id, ctx.RequirePrincipal())))
             .RequireOperator(Permission.PricesEdit);

            // Batch lines use a larger default page size of 100 when pageSize is absent.
            g.MapGet("/{id:long}/lines", (long id, int? page, int? pageSize, PriceBatchStore store, RequestContext ctx) =>
                Results.Ok(store.Lines(id, ctx.RequirePrincipal(), page ?? 1, pageSize ?? 100)))
             .RequireOperator(Permission.PricesEdit);

            g.MapPost("/{id:long}/apply", (long id, PriceBatchActionRequest r, PriceBatchStore store, RequestContext ctx) =>
                Results.Ok(store.Apply(id, r, ctx.RequirePrincipal(), ctx.Actor)))
             .RequireOperator(Permission.PricesEdit);

            g.MapPost("/{id:long}/cancel", (long id, PriceBatchActionRequest r, PriceBatchStore store, RequestContext ctx) =>
                Results.Ok(store.Cancel(id, r, ctx.RequirePrincipal(), ctx.Actor)))
             .RequireOperator(Permission.PricesEdit);

            g.MapGet("/{id:long}/export", (long id, string? format, PriceBatchStore store, RequestContext ctx) =>
            {
                // The store receives "csv" when format is absent. The MIME type and extension
                // below instead test the raw format with an exact, case-sensitive comparison to
                // "xlsx", so null or any other value yields text/csv and a .csv file name.
                byte[] bytes = store.Export(id, ctx.RequirePrincipal(), format ?? "csv");
                string mime = format == "xlsx"
                    ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                    : "text/csv";
                return Results.File(bytes, mime, $"elravia-lotto-{id}.{(format == "xlsx" ? "xlsx" : "csv")}");
            }).RequireOperator(Permission.PricesEdit);
        }
    }
}
