/*
 * Handles terminal pairing. A device calls /pairing/request to register and receive a token and
 * pairing code, then polls /pairing/status, which reads the terminal from RequestContext.
 * Operators marked with TerminalsManage list, approve, revoke and edit terminals under /terminals.
 * Remote pairing requests are refused unless ServerOptions.AllowRemotePairing is set.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;

namespace BelviNex.Server.Endpoints;

public static class PairingEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var pairing = api.MapGroup("/pairing");

        pairing.MapPost("/request", (PairingRequest request, OrganizationStore organization, RequestContext ctx, ServerOptions options) =>
        {
            var local = ctx.Ip is "127.0.0.1" or "::1" or null;
            if (!options.AllowRemotePairing && !local)
            {
                throw new BelviNex.Core.Logic.ForbiddenException("L'abbinamento da remoto è disabilitato sul server.");
            }
            // A null PairingCode becomes an empty string in the response field. The message
            // interpolates the raw value, which prints nothing when it is null.
            var (terminal, token) = organization.RequestPairing(request, ctx.Ip);
            return Results.Ok(new PairingResponse(terminal.Id, terminal.Status, terminal.PairingCode ?? "", token, terminal.SiteCode,
                $"Postazione registrata. Chiedi all'amministratore di approvarla da Amministrazione → Postazioni (codice {terminal.PairingCode})."));
        });

        pairing.MapGet("/status", (OrganizationStore organization, RequestContext ctx) =>
        {
            // Only a missing terminal throws here, so pending and revoked terminals can still read
            // their status, unlike on the login route.
            var terminal = ctx.Terminal
                ?? throw new BelviNex.Core.Logic.ForbiddenException("Token postazione mancante o non valido: ripetere l'abbinamento.");
            // Any status other than "approved" or "pending" is reported as revoked.
            var message = terminal.Status switch
            {
                "approved" => "Postazione approvata.",
                "pending" => $"In attesa di approvazione (codice {terminal.PairingCode}).",
                _ => "Postazione revocata."
            };
            return Results.Ok(new PairingStatusResponse(terminal.Id, terminal.Status, terminal.SiteCode, terminal.Name, ServerInfo.Version, message));
        });

        var terminals = api.MapGroup("/terminals");
        terminals.MapGet("", (OrganizationStore organization) =>
            Results.Ok(organization.Terminals().Select(OrganizationStore.ToDto))).RequireOperator(Permission.TerminalsManage);

        // The approve, revoke and update routes each return the DTO of the terminal entity that
        // the store call gives back.
        terminals.MapPost("/{id:long}/approve", (long id, TerminalApproveRequest request, OrganizationStore organization, RequestContext ctx) =>
            Results.Ok(OrganizationStore.ToDto(organization.ApproveTerminal(id, request, ctx.Actor)))).RequireOperator(Permission.TerminalsManage);

        terminals.MapPost("/{id:long}/revoke", (long id, OrganizationStore organization, RequestContext ctx) =>
            Results.Ok(OrganizationStore.ToDto(organization.RevokeTerminal(id, ctx.Actor)))).RequireOperator(Permission.TerminalsManage);

        terminals.MapPut("/{id:long}", (long id, TerminalUpdateRequest request, OrganizationStore organization, RequestContext ctx) =>
            Results.Ok(OrganizationStore.ToDto(organization.UpdateTerminal(id, request, ctx.Actor)))).RequireOperator(Permission.TerminalsManage);
    }
}
