/*
 * Holds the shared contract vocabulary: string constants for activation statuses and stages, known
 * activation context keys, supplier codes, and immutable records describing carrier portals,
 * connector connections, agents and connector keys. The read-only sets let callers test incoming
 * strings for membership, and the snapshot record bundles portal definitions, connections and
 * agents into one payload.
 */
namespace BelviNex.Core.Contracts;

public sealed record CarrierPortalDefinition(string Id, string Label, string Purpose);

public static class ActivationStatuses
{
    public const string Queued = "queued";
    public const string Working = "working";
    public const string Manual = "manual";
    public const string Completed = "completed";
    public const string ReviewRequired = "review_required";
    public const string Error = "error";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Contains exactly the seven status constants above; statuses are lowercase while stages are
    /// uppercase, so the two sets never share a value.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>
    {
        Queued, Working, Manual, Completed, ReviewRequired, Error, Cancelled
    };
}

public static class ActivationStages
{
    /// <summary>
    /// Only the queued stage has a named constant; every other stage exists solely as a literal in
    /// All.
    /// </summary>
    public const string Queued = "QUEUED";

    /// <summary>
    /// The default string comparer is ordinal and case-sensitive, so "queued" is not a member here.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>
    {
        "QUEUED", "PREPARING",
        "CART_CREATED", "CHECKOUT_READY", "SIM_ASSIGNED",
        "WAITING_CUSTOMER_APPROVAL", "CUSTOMER_APPROVED",
        "WAITING_CONTRACT_SIGNATURE", "CONTRACT_SIGNED",
        "WAITING_MANUAL_FINALIZATION",
        "COMPLETED", "REVIEW_REQUIRED", "ERROR", "CANCELLED"
    };

    /// <summary>
    /// Keys are camelCase and matched case-sensitively, so "CustomerId" would not be recognised.
    /// </summary>
    public static readonly IReadOnlySet<string> ContextKeys = new HashSet<string>
    {
        "customerId", "individualId", "contactId", "cartId", "cartItemId", "configurationId",
        "orderId", "orderHref", "offerApiId", "planApiId", "serviceabilityId", "actualTechnology",
        "billingAddressId", "orderActionId", "simFormatId", "deliveryItemId", "deliveryItemCid",
        "productId", "assignedMsisdn", "checkoutUrl", "customerType",
        "signatureChoice", "approvalStatus", "signatureStatus"
    };
}

public static class SupplierCodes
{
    /// <summary>
    /// Automatic is an ordered subset of All; "ebay" and "external" appear only in All.
    /// </summary>
    public static readonly IReadOnlyList<string> Automatic =
    [
        "smartness",
        "componenti-digitali",
        "infoelettronica",
        "amazon"
    ];

    public static readonly IReadOnlySet<string> All = new HashSet<string>
    {
        "smartness", "componenti-digitali", "infoelettronica", "amazon", "ebay", "external"
    };
}

public sealed record LegacyConnectorAgentDto(
    string AgentId,
    string DeviceName,
    string SiteCode,
    string Version,
    string Browser,
    string LastSeen,
    bool Online);

public sealed record ConnectorPortalConnectionDto(
    long Id,
    string AgentId,
    string DeviceName,
    string SiteCode,
    string Portal,
    string PageOrigin,
    string PagePath,
    string PageTitle,
    string AccessState,
    string LastSeen,
    string LastMappingAt,
    int MappingCount,
    bool Online,
    string Browser,
    string Version);

/// <summary>
/// Each list is exposed read-only; an empty list is a valid value for any of the three.
/// </summary>
public sealed record ConnectorSnapshotDto(
    IReadOnlyList<CarrierPortalDefinition> Definitions,
    IReadOnlyList<ConnectorPortalConnectionDto> Connections,
    IReadOnlyList<LegacyConnectorAgentDto> Agents);

/// <summary>
/// Versions are kept as plain strings, so any comparison against them is left to callers.
/// </summary>
public sealed record ConnectorKeyDto(
    string Key,
    IReadOnlyList<string> ServerUrls,
    string Protocol,
    string ExtensionMinVersion,
    string GatewayMinVersion);
