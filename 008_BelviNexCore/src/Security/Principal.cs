using System.Text.Json;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;

namespace BelviNex.Core.Security;

/// <summary>Extra rights of one operator on top of his role, stored as operators.extra_permissions_json.</summary>
public sealed record ExtraPermissions(List<string>? Grant, List<string>? Deny);

/// <summary>The operator behind a request: who he is, where he works and what he may do.</summary>
public sealed class Principal
{
    private static readonly Permission[] Everything = Enum.GetValues<Permission>();

    private static readonly IReadOnlyDictionary<string, Permission[]> RolePermissions = new Dictionary<string, Permission[]>
    {
        [Roles.Operatore] =
        [
            Permission.SalesCreate, Permission.SalesDiscount, Permission.SalesReturn, Permission.CashClosure,
            Permission.StockView, Permission.StockIncrease, Permission.StockDecrease, Permission.StockTransfer,
            Permission.CustomersEdit, Permission.RepairsCreate, Permission.RepairsEdit,
            Permission.TelecomEdit, Permission.EnergyEdit, Permission.ChatUse, Permission.PrintManage
        ],
        [Roles.Tecnico] =
        [
            Permission.SalesCreate, Permission.StockView, Permission.StockIncrease, Permission.StockDecrease,
            Permission.StockTransfer, Permission.StockInventory, Permission.CustomersEdit,
            Permission.RepairsCreate, Permission.RepairsEdit, Permission.RepairsSecretsView, Permission.RepairsReopen,
            Permission.SiteQuotesEdit, Permission.ChatUse, Permission.PrintManage
        ],
        [Roles.Amministratore] = Everything
    };

    private readonly HashSet<Permission> _permissions;

    public Principal(long operatorId, string username, string displayName, string role, string siteCode,
        long? terminalId, IEnumerable<Permission> permissions)
    {
        OperatorId = operatorId;
        Username = username;
        DisplayName = displayName;
        Role = role;
        SiteCode = siteCode;
        TerminalId = terminalId;
        _permissions = [.. permissions];
    }

    public long OperatorId { get; }
    public string Username { get; }
    public string DisplayName { get; }
    public string Role { get; }
    public string SiteCode { get; }
    public long? TerminalId { get; }
    public bool IsAdmin => Role == Roles.Amministratore;
    public IReadOnlyCollection<Permission> Permissions => _permissions;

    public bool Has(Permission permission) => _permissions.Contains(permission);

    public void Require(Permission permission)
    {
        if (!Has(permission)) throw new ForbiddenException("Operazione non consentita al profilo dell'operatore.");
    }

    /// <summary>Only the administrator works on a site other than the one of his session.</summary>
    public void RequireSite(string siteCode)
    {
        if (!IsAdmin && !string.Equals(siteCode, SiteCode, StringComparison.Ordinal))
            throw new ForbiddenException("Operazione non consentita su un'altra sede.");
    }

    /// <summary>
    /// The role's rights plus the extra grants, less the extra denies; the administrator has all
    /// but his denies (a deny wins over the role and a grant). Unknown names in the JSON are ignored.
    /// </summary>
    public static IReadOnlySet<Permission> Resolve(string role, string? extraPermissionsJson)
    {
        var result = new HashSet<Permission>(RolePermissions.GetValueOrDefault(role) ?? []);
        if (string.IsNullOrWhiteSpace(extraPermissionsJson)) return result;
        var extra = JsonSerializer.Deserialize<ExtraPermissions>(extraPermissionsJson, JsonHelpers.Options);
        foreach (var name in role == Roles.Amministratore ? [] : extra?.Grant ?? [])
            if (Enum.GetNames<Permission>().Contains(name)) result.Add(Enum.Parse<Permission>(name));
        foreach (var name in extra?.Deny ?? [])
            if (Enum.GetNames<Permission>().Contains(name)) result.Remove(Enum.Parse<Permission>(name));
        return result;
    }
}
