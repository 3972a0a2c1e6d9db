using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>Request to adjust stock up or down on a given site.</summary>
public sealed record StockAdjustRequest(
    long ProductId,
    string SiteCode,
    double QuantityDelta,
    string MovementType,
    string? Reason,
    long? UnitCostCents,
    string? Location);

/// <summary>Request to transfer quantity between two sites.</summary>
public sealed record StockTransferRequest(
    long ProductId,
    string FromSiteCode,
    string ToSiteCode,
    double Quantity,
    string? Reason,
    string? RequestId = null,
    long? SerialUnitId = null);

/// <summary>Payload for conducting a physical stock count.</summary>
public sealed record InventoryCountRequest(
    string SiteCode,
    IReadOnlyList<InventoryCountItem> Items,
    string? Reason);

/// <summary>A single line in an inventory count, including optimistic CAS guards.</summary>
public sealed record InventoryCountItem(
    long ProductId,
    double CountedQuantity,
    long? ExpectedMovementId = null,
    double? ExpectedQuantity = null,
    double? ExpectedReserved = null);

/// <summary>A read-only view of stock for a single product and site.</summary>
public sealed record InventorySnapshotDto(
    long ProductId,
    string SiteCode,
    double Quantity,
    double Reserved,
    long MovementId,
    bool SerialTracked,
    bool ManageStock);
