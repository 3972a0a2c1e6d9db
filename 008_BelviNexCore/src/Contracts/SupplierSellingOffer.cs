/*
 * Immutable record for one supplier offer, with a nullable price in cents and SitePriceConfirmed
 * defaulting to false.
 */
namespace BelviNex.Core.Contracts;

public sealed record SupplierSellingOffer(
    long Id,
    string Supplier,
    string Description,
    string Brand,
    long? PublicPriceCents,
    string Availability,
    string SourceDate,
    bool Stale,
    bool SitePriceConfirmed = false);
