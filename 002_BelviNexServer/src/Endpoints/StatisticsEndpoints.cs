/*
 * Serves read-only sales statistics. Each route turns the site code, date range and optional
 * grouping into a resolved query via StatisticsStore.Resolve, then fetches either a summary or
 * paged raw sale rows.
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
    /// <summary>Statistiche di vendita per sede/periodo, in sola lettura.</summary>
    public static class StatisticsEndpoints
    {
        public static void Map(RouteGroupBuilder api)
        {
            RouteGroupBuilder g = api.MapGroup("/statistics");

            g.MapGet("", (string? siteCode, string? from, string? to,
                string? grouping, StatisticsStore store, RequestContext ctx) =>
            {
                var r = store.Resolve(ctx.RequirePrincipal(), siteCode, from, to, grouping);
                return Results.Ok(store.Summary(r));
            }).RequireOperator(Permission.ReportsView);

            g.MapGet("/sales", (string? siteCode, string? from, string? to,
                int? limit, int? offset, StatisticsStore store, RequestContext ctx) =>
            {
                // The limit defaults to 5000 and is clamped to the range 1 to 5000; for example, 0
                // becomes 1 and 9000 becomes 5000.
                int take = Math.Clamp(limit ?? 5000, 1, 5000);
                var r = store.Resolve(ctx.RequirePrincipal(), siteCode, from, to, null);
                // One extra row is requested to detect further data: with take set to 100, a
                // 101-row result returns 100 rows and hasMore true.
                IReadOnlyList<StatSaleRowDto> rows = store.SaleRows(r, take + 1, offset ?? 0);
                return Results.Ok(new
                {
                    rows = rows.Take(take).ToList(),
                    hasMore = rows.Count > take,
                });
            }).RequireOperator(Permission.ReportsView);
        }
    }
}
