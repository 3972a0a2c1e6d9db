/*
 * Three immutable records carry cash-closing figures, all money as whole cents in long:
 * per-operator sales totals, per-payment-method totals, and a full closure with counted cash,
 * difference, status and version.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// OtherCents and ReturnsCents default to 0, so callers may leave them out.
/// </summary>
public sealed record CashOperatorSummaryDto(
    long? OperatorId,
    string? OperatorName,
    int SalesCount,
    long TotalCents,
    long CashCents,
    long CardCents,
    long OtherCents = 0,
    long ReturnsCents = 0);

public sealed record CashMethodSummaryDto(
    string Method,
    long AmountCents,
    int Count);

/// <summary>
/// The dates are plain strings, and CashCountedCents and DifferenceCents may be null.
/// </summary>
public sealed record CashClosureDto(
    long Id,
    string SiteCode,
    string BusinessDate,
    long? OperatorId,
    string? OperatorName,
    string OpenedAt,
    string ClosedAt,
    long SalesCount,
    long TotalCents,
    long CashCents,
    long CardCents,
    long OtherCents,
    long ReturnsCents,
    long? CashCountedCents,
    long? DifferenceCents,
    string? Notes,
    string Status,
    long Version);
