/*
 * Immutable record that holds every money amount as a whole number of cents in a long and defaults
 * RequestId to null when it is omitted.
 */
namespace BelviNex.Core.Contracts;

public sealed record TreasuryAccountDto(
    long Id,
    string Name,
    string Purpose,
    long OpeningCents,
    string OpeningDate,
    long BalanceCents,
    long UnallocatedOutCents,
    bool Personal,
    string? RequestId = null);
