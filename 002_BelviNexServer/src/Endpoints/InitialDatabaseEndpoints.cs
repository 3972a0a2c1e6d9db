/*
 * Serves initial-database status and download under /server/initial-database. Status is refused
 * with ForbiddenException to non-admin callers. Download passes the caller and the request
 * cancellation token to the service.
 */
using BelviNex.Core.Logic;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;

namespace BelviNex.Server.Endpoints;

public static class InitialDatabaseEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var group = api.MapGroup("/server/initial-database");
        group.MapGet("", (InitialDatabaseService service, RequestContext ctx) =>
        {
            if (!ctx.RequirePrincipal().IsAdmin) throw new ForbiddenException("Accesso amministratore richiesto.");
            return Results.Ok(service.Status());
        })
            .RequireOperator();
        group.MapPost("/download", async (InitialDatabaseService service, RequestContext ctx, CancellationToken ct) =>
            Results.Ok(await service.DownloadAsync(ctx.RequirePrincipal(), ct)))
            .RequireOperator();
    }
}
