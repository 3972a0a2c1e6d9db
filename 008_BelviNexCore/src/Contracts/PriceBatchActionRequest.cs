/*
 * Carries one value, the caller's expected version, matching PriceBatchDto's Version field.
 */
namespace BelviNex.Core.Contracts;

public sealed record PriceBatchActionRequest(
    long ExpectedVersion
);
