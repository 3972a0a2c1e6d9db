using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

// Линия возврата: позиция чека + количество к возврату.
public sealed record SaleReturnLine(long SaleLineId, double Quantity);

// Запрос на возврат. Restock=true — вернуть на остатки. ExpectedVersion — конкурентное обновление.
public sealed record SaleReturnRequest(IReadOnlyList<SaleReturnLine> Lines, string RefundMethod, bool Restock, string Reason, long ExpectedVersion);
