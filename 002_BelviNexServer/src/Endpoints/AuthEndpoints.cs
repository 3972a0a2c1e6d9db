/*
 * Registers the login, logout, current-operator, PIN-change, site-list and operator-administration
 * routes. Each handler gets OrganizationStore and RequestContext by injection, hands the real work
 * to the store, and maps entities to DTOs with OrganizationStore.ToDto. Login and /me both return
 * a LoginResponse. Its permission list comes from Principal.Resolve, which combines the operator's
 * role with ExtraPermissionsJson; the list is turned into strings and sorted alphabetically. The
 * sites and operators routes are mapped on the outer api group, not under /auth.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using BelviNex.Server.Services;

namespace BelviNex.Server.Endpoints;

public static class AuthEndpoints
{
    public static void Map(RouteGroupBuilder api)
    {
        var auth = api.MapGroup("/auth");

        auth.MapPost("/login", (LoginRequest request, OrganizationStore organization, RequestContext ctx) =>
        {
            // Il login richiede una postazione approvata (PC e tablet devono essere abbinati).
            if (ctx.Terminal is { Status: not "approved" } denied)
            {
                // Reached only when a terminal is present and its status is not "approved". A null
                // terminal does not match the pattern and goes on to Login. Any status other than
                // "pending", such as "revoked", gets the revoked message.
                throw new ForbiddenException(denied.Status == "pending"
                    ? "Postazione in attesa di approvazione dall'amministratore."
                    : "Postazione revocata.");
            }

            var result = organization.Login(request, ctx.Terminal, ctx.Ip);
            // The Principal is built here only to resolve the effective permissions for the
            // response, from the role plus the operator's extra permissions JSON.
            var principal = new Principal(result.Operator.Id, result.Operator.Username, result.Operator.DisplayName,
                result.Operator.Role, result.Session.SiteCode, result.Session.TerminalId,
                Principal.Resolve(result.Operator.Role, result.Operator.ExtraPermissionsJson));

            return Results.Ok(new LoginResponse(result.Token, OrganizationStore.ToDto(result.Operator), result.Session.SiteCode,
                principal.Permissions.Select(p => p.ToString()).OrderBy(p => p).ToList(),
                result.Operator.MustChangePin, result.Session.ExpiresAt, ServerInfo.Version));
        }).RequireTerminal();

        auth.MapPost("/logout", (HttpContext http, OrganizationStore organization) =>
        {
            var header = http.Request.Headers.Authorization.FirstOrDefault();
            if (header is not null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                // Skipping 7 characters removes "Bearer " before trimming. A missing or non-Bearer
                // header skips Logout but still returns 204.
                organization.Logout(header[7..].Trim());
            }
            return Results.NoContent();
        });

        auth.MapGet("/me", (RequestContext ctx, OrganizationStore organization) =>
        {
            var principal = ctx.RequirePrincipal();
            var oper = organization.Operator(principal.OperatorId) ?? throw new NotFoundException("Operatore non trovato.");
            // The token is left empty because the caller already holds one. The null-forgiving
            // Session access assumes a session is present on routes marked RequireOperator.
            return Results.Ok(new LoginResponse("", OrganizationStore.ToDto(oper), principal.SiteCode,
                principal.Permissions.Select(p => p.ToString()).OrderBy(p => p).ToList(),
                oper.MustChangePin, ctx.Session!.Session.ExpiresAt, ServerInfo.Version));
        }).RequireOperator();

        auth.MapPost("/change-pin", (ChangePinRequest request, RequestContext ctx, OrganizationStore organization) =>
        {
            var principal = ctx.RequirePrincipal();
            organization.ChangePin(principal.OperatorId, request.CurrentPin, request.NewPin, ctx.Actor);
            return Results.NoContent();
        }).RequireOperator();

        // Sedi disponibili (per il selettore) — basta una postazione abbinata.
        api.MapGet("/sites", (OrganizationStore organization) =>
            Results.Ok(organization.Sites().Select(OrganizationStore.ToDto))).RequireTerminal();

        // Operatori (amministrazione).
        var operators = api.MapGroup("/operators");
        operators.MapGet("", (OrganizationStore organization, RequestContext ctx) =>
        {
            var principal = ctx.RequirePrincipal();
            // The OperatorsManage check is passed to the store, and it also decides below whether
            // ExtraGrant and ExtraDeny are blanked on a `with` copy of each DTO.
            var all = organization.Operators(principal.Has(Permission.OperatorsManage)).Select(OrganizationStore.ToDto);
            // Senza la gestione operatori i permessi aggiuntivi non vengono mostrati.
            return Results.Ok(principal.Has(Permission.OperatorsManage)
                ? all
                : all.Select(o => o with { ExtraGrant = Array.Empty<string>(), ExtraDeny = Array.Empty<string>() }));
        }).RequireOperator();
        // Results.Created is given an empty location, so only the DTO body identifies the new
        // operator.
        operators.MapPost("", (OperatorUpsertRequest request, OrganizationStore organization, RequestContext ctx) =>
            Results.Created("", OrganizationStore.ToDto(organization.CreateOperator(request, ctx.Actor)))).RequireOperator(Permission.OperatorsManage);

        operators.MapPut("/{id:long}", (long id, OperatorUpsertRequest request, OrganizationStore organization, RequestContext ctx) =>
            Results.Ok(OrganizationStore.ToDto(organization.UpdateOperator(id, request, ctx.Actor)))).RequireOperator(Permission.OperatorsManage);
    }
}
