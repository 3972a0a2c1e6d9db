/*
 * Immutable record for a price batch: selection filters, optional category, increase in cents,
 * product count, state, string timestamps and version.
 */
namespace BelviNex.Core.Contracts;

public sealed record PriceBatchDto(
    long Id,
    string State,
    string Basis,
    long IncreaseCents,
    string Note,
    string Query,
    string Kind,
    long? CategoryId,
    int Products,
    string CreatedAt,
    string AppliedAt,
    long Version
);
