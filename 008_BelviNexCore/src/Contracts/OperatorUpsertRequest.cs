/*
 * Immutable record of an operator's account fields, extra grant and deny lists, and an optional
 * version.
 */
namespace BelviNex.Core.Contracts;

public sealed record OperatorUpsertRequest(
    string Username,
    string DisplayName,
    string Role,
    string SiteCode,
    string Pin,
    bool Active,
    IReadOnlyList<string> ExtraGrant,
    IReadOnlyList<string> ExtraDeny,
    long? ExpectedVersion);
