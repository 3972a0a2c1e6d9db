using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>Read model of one repair order.</summary>
public sealed record RepairDto(
    long Id,
    long Number,
    string Numbering,
    string DisplayNumber,
    string SiteCode,
    long? CustomerId, string? CustomerName, string? CustomerPhone,
    string Status,
    string DeviceType, string Brand, string Model, string? Imei, string? Serial,
    string? Color, string Issue, string? CosmeticState, string? Accessories,
    string? Diagnosis, string? WorkPerformed, string? Notes, string? InternalNotes,
    long? EstimateCents, long DepositCents, long? TotalCents, long BalanceDueCents,
    long? TechnicianId, string? TechnicianName, long? OperatorId, string? OperatorName,
    string? PromisedAt, string? CompletedAt, string? DeliveredAt, string? CancelledAt, string? CancelReason,
    long? SaleId,
    bool HasSecrets,
    IReadOnlyList<RepairEventDto> Events,
    IReadOnlyList<RepairPartDto> Parts,
    string Barcode,
    string CreatedAt, string UpdatedAt,
    long Version,
    string? CurrentSiteCode = null,
    string? TrackingUrl = null);
