/*
 * Carries PriceBatchDto's selection and pricing fields plus a RequestId, but no Id or Version.
 */
namespace BelviNex.Core.Contracts;

public sealed record PriceBatchPreviewRequest(
    string Query,
    string Kind,
    long? CategoryId,
    string Basis,
    long IncreaseCents,
    string Note,
    string RequestId
);
