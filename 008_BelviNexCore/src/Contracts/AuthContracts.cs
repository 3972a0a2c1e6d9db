/*
 * Immutable records for the login exchange, PIN changes, and the operator details returned with a
 * session.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// SiteCode is nullable, so a login may leave it out.
/// </summary>
public sealed record LoginRequest(string Username, string Pin, string? SiteCode);
/// <summary>
/// ExpiresAt is a string, and MustChangePin appears here as well as on the operator.
/// </summary>
public sealed record LoginResponse(
    string SessionToken,
    OperatorDto Operator,
    string SiteCode,
    IReadOnlyList<string> Permissions,
    bool MustChangePin,
    string ExpiresAt,
    string ServerVersion);
public sealed record ChangePinRequest(string CurrentPin, string NewPin);
public sealed record OperatorDto(
    long Id,
    string Username,
    string DisplayName,
    string Role,
    string SiteCode,
    bool Active,
    bool MustChangePin,
    IReadOnlyList<string> ExtraGrant,
    IReadOnlyList<string> ExtraDeny,
    long Version);
