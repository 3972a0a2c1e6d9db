/*
 * Immutable record holding a cash closure's counted cents and notes, with optional expected values
 * that default to null.
 */
namespace BelviNex.Core.Contracts;

public sealed record CashClosureRequest(
    string SiteCode,
    string BusinessDate,
    long? OperatorId,
    long CashCountedCents,
    string Notes,
    long? ExpectedVersion = null,
    long? ExpectedCashCents = null,
    long? ExpectedTotalCents = null,
    int? ExpectedSalesCount = null);
