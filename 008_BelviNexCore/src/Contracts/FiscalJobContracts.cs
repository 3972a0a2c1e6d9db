/*
 * Declares immutable records for discovered fiscal devices, fiscal job state, a payment-method
 * emit request and a daily totals summary.
 */
namespace BelviNex.Core.Contracts;

public sealed record FiscalDiscoveredDeviceDto(string Ip, int Port, bool KnownOlivetti);

public sealed record FiscalJobDto(long Id, long SaleId, string SiteCode, string Mode, string Status, bool DocumentOpened, bool CloseSent, bool CloseConfirmed, string? ReceiptNumber, string? Message, string? PrinterHost, string FileName, string CreatedAt, string UpdatedAt);

public sealed record FiscalEmitRequest(string PaymentMethod);

/// <summary>
/// Money fields are whole cents held as long, which keeps sums exact without floating-point
/// rounding; only the three counts use int.
/// </summary>
public sealed record FiscalDaySummaryDto(long CashCents, long CashDocumentCents, long CashRoundingCents, long CardCents, long FiscalCents, long InternalCents, int SaleCount, int FiscalReceiptCount, int UnresolvedCount);
