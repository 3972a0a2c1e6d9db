/*
 * Holds one daily fiscal closure for a site and business day: cent totals by payment kind, counts,
 * and the register's Z10 print and reset replies.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// Amounts are whole cents in long, and timestamps stay as strings.
/// </summary>
public sealed record FiscalDailyClosureDto(
    long Id,
    string SiteCode,
    string BusinessDay,
    string Mode,
    string Status,
    long CashCents,
    long CardCents,
    long FiscalCents,
    long InternalCents,
    int SaleCount,
    int FiscalReceiptCount,
    string EcrIp,
    string Z10PrintResponse,
    string Z10ResetResponse,
    string Note,
    string CreatedAt,
    string CompletedAt);
