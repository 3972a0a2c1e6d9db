/*
 * Immutable record types carrying a sale, its VAT totals per code and a request to cancel it, with
 * money held as whole cents in long values and timestamps and dates as strings.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// Operator, terminal, customer and repair links are nullable ids, so a sale can have none of them.
/// </summary>
public sealed record SaleDto(
    long Id,
    long Number,
    string Numbering,
    string DisplayNumber,
    string SiteCode,
    long? OperatorId,
    string? OperatorName,
    long? TerminalId,
    long? CustomerId,
    string? CustomerName,
    string DocumentType,
    string Status,
    string BusinessDate,
    long SubtotalCents,
    long DiscountCents,
    long TotalCents,
    IReadOnlyList<VatBreakdownDto> VatBreakdown,
    string FiscalStatus,
    string? FiscalReference,
    string? Notes,
    long? RepairId,
    IReadOnlyList<SaleLineDto> Lines,
    IReadOnlyList<PaymentDto> Payments,
    long ChangeDueCents,
    string? CancelledAt,
    string? CancelReason,
    string CreatedAt,
    long Version);

/// <summary>
/// Each row holds one VAT code and rate, with net, VAT and gross amounts in cents.
/// </summary>
public sealed record VatBreakdownDto(
    string Code,
    double Rate,
    long NetCents,
    long VatCents,
    long GrossCents);

/// <summary>
/// Reason may be null, and ExpectedVersion is a long, the same type as SaleDto.Version.
/// </summary>
public sealed record SaleCancelRequest(string? Reason, long ExpectedVersion);
