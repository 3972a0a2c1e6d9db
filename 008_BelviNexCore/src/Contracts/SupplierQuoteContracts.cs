/*
 * Immutable records for supplier quotes tied to a repair part: a quote result, a free-text search
 * request, and a manually entered quote, with money held as whole cents.
 */
namespace BelviNex.Core.Contracts;

public sealed record SupplierQuoteDto(
    long Id,
    long RepairPartId,
    string Supplier,
    string Description,
    string ProductCode,
    string Quality,
    string Availability,
    long UnitPriceCents,
    long ShippingCents,
    string ProductUrl,
    string Source,
    string CreatedAt);

public sealed record SupplierQuoteRequest(
    long RepairPartId,
    string Query);

/// <summary>
/// ShippingCents may be null here, unlike the non-nullable value on SupplierQuoteDto.
/// </summary>
public sealed record SupplierQuoteManualRequest(
    long RepairPartId,
    string Supplier,
    string Description,
    string ProductCode,
    string Quality,
    string Availability,
    long UnitPriceCents,
    long? ShippingCents,
    string ProductUrl);
