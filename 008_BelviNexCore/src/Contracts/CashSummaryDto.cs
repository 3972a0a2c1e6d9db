using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

// Сводка кассовой смены.
public sealed record CashSummaryDto(string SiteCode, string BusinessDate, int SalesCount, long TotalCents, long CashCents,
    long CardCents, long OtherCents, long ReturnsCents, IReadOnlyList<CashOperatorSummaryDto> ByOperator,
    IReadOnlyList<CashMethodSummaryDto> ByMethod, CashClosureDto? Closure, long ScaCents = 0, long DepositCents = 0, long CashRefundCents = 0);
