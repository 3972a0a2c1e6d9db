/*
 * Immutable records for a serialized product unit: the returned form with identity, string
 * timestamps and version, and the input form for creating one.
 */
namespace BelviNex.Core.Contracts;

public sealed record SerialUnitDto(
    long Id,
    long ProductId,
    string ProductCode,
    string ProductDescription,
    string Serial,
    string? Imei,
    string SiteCode,
    string Status,
    string? PurchaseRef,
    long? PurchaseCostCents,
    long? SaleLineId,
    string? Notes,
    string CreatedAt,
    string UpdatedAt,
    long Version);

/// <summary>
/// When the caller omits IncreaseStock, it defaults to true.
/// </summary>
public sealed record SerialUnitCreateRequest(
    long ProductId,
    string Serial,
    string? Imei,
    string SiteCode,
    string? PurchaseRef,
    long? PurchaseCostCents,
    string? Notes,
    bool IncreaseStock = true);
