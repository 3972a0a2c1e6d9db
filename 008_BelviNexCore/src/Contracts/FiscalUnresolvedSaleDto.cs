namespace BelviNex.Core.Contracts;

/// <summary>Vente probatoire locale (MVT) : ticket gere mais statut fiscal incertain.</summary>
public sealed record FiscalUnresolvedSaleDto(
    long Id,
    string Reference,
    long TotalCents,
    string FiscalStatus,
    string FiscalReference,
    string Message,
    string CreatedAt,
    string Description);
