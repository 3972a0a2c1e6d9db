namespace BelviNex.Core.Contracts;

/// <summary>
/// Riga vendita per le statistiche: testata documento con totali, sconto, pagamenti,
/// stato fiscale e, se disponibili, costo e margine.
/// </summary>
public sealed record StatSaleRowDto(
    long Id,
    string DisplayNumber,
    string BusinessDate,
    string SiteCode,
    string OperatorName,
    string CustomerName,
    string DocumentType,
    string Status,
    long TotalCents,
    long DiscountCents,
    string Payments,
    string FiscalStatus,
    long? CostCents,
    long? MarginCents);
