/*
 * Defines telecom offers as returned to callers and as sent to create or update them, with money
 * amounts held as whole cents.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// Dates are kept as strings, and ValidTo may be null.
/// </summary>
public sealed record TelecomOfferDto(
    long Id,
    string Carrier,
    string Name,
    string Kind,
    long? MonthlyCents,
    long? ActivationCents,
    long? CommissionCents,
    double? CommissionPercent,
    string? Notes,
    string ValidFrom,
    string? ValidTo,
    bool Active,
    long Version);

/// <summary>
/// Mirrors the offer fields but has no Id; the nullable ExpectedVersion takes the place of Version.
/// </summary>
public sealed record TelecomOfferUpsertRequest(
    string Carrier,
    string Name,
    string Kind,
    long? MonthlyCents,
    long? ActivationCents,
    long? CommissionCents,
    double? CommissionPercent,
    string? Notes,
    string ValidFrom,
    string? ValidTo,
    bool Active,
    long? ExpectedVersion);
