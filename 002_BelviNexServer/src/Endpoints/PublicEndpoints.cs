/*
 * Maps two unauthenticated status routes on the api group. Health reports liveness, server version
 * and the current UTC time; version reports the server version with the minimum client version.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BelviNex.Server.Endpoints;

/// <summary>Endpoint pubblici: stato del server (nessuna autenticazione richiesta).</summary>
public static class PublicEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/health", () => Results.Ok(new
        {
            up = true,
            version = Infrastructure.ServerInfo.Version,
            at = BelviNex.Core.Logic.Iso.Format(DateTimeOffset.UtcNow)
        }));

        api.MapGet("/version", () => Results.Ok(new
        {
            server = Infrastructure.ServerInfo.Version,
            minimumClient = Infrastructure.ServerInfo.MinimumClientVersion,
            product = "BELVINEX Desktop Server"
        }));
    }
}
