/*
 * Carries the request's terminal, session, principal and IP. Actor combines them, leaving nulls
 * where a part is absent, and RequirePrincipal throws the forbidden error when no principal is
 * set.
 */
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Data.Infrastructure;
using BelviNex.Data.Stores;

namespace BelviNex.Server.Infrastructure;

/// <summary>Contesto della richiesta: terminale autenticato e, se presente, sessione operatore risolta.</summary>
public sealed class RequestContext
{
    public Terminal? Terminal { get; set; }
    public OrganizationStore.ResolvedSession? Session { get; set; }
    public BelviNex.Core.Security.Principal? Principal { get; set; }
    public string? Ip { get; set; }

    public Actor Actor => new(Principal?.OperatorId, Terminal?.Id, Principal?.SiteCode, Ip);

    /// <summary>
    /// The operator endpoints evaluate this as an argument before calling the store, so a request
    /// without a principal fails before any store call.
    /// </summary>
    public BelviNex.Core.Security.Principal RequirePrincipal()
        => Principal ?? throw new ForbiddenException("Accesso richiesto.");
}
