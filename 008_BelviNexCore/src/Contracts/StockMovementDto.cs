/*
 * Immutable record of one stock movement at a site: a double quantity change, optional cost in
 * cents, reference and counterpart site.
 */
namespace BelviNex.Core.Contracts;

public sealed record StockMovementDto(
    long Id,
    long ProductId,
    string ProductCode,
    string ProductDescription,
    string SiteCode,
    string MovementType,
    double QuantityDelta,
    long? UnitCostCents,
    string? Reason,
    string? RefType,
    long? RefId,
    string? CounterpartSiteCode,
    string? OperatorName,
    string CreatedAt);
