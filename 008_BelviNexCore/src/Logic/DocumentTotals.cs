namespace BelviNex.Core.Logic;

/// <summary>Riga da vendere, scritta dall'operatore prima del calcolo dei totali.</summary>
public sealed record SaleLineInput(
    long? ProductId,
    string Description,
    string Kind,
    double Quantity,
    long UnitPriceCents,
    long DiscountCents,
    string VatCode,
    double VatRate,
    // Costo d'acquisto del momento, congelato: serve a calcolare l'utile del singolo documento.
    long? CostCents = null,
    // Quando il prodotto è a matricola, l'unità specifica venduta.
    long? SerialUnitId = null);

/// <summary>Riga di documento con importi calcolati e ripartiti sullo sconto documento.</summary>
public sealed record SaleLineTotals(
    SaleLineInput Input,
    long GrossTotalCents,
    long AllocatedDiscountCents,
    long NetCents,
    long VatCents)
{
    /// <summary>
    /// The line total is the gross amount before the document discount is spread across lines.
    /// </summary>
    public long LineTotalCents => GrossTotalCents;
    /// <summary>
    /// Gross minus this line's share of the document discount, e.g. 10000 gross with 1500 allocated
    /// gives 8500.
    /// </summary>
    public long EffectiveTotalCents => GrossTotalCents - AllocatedDiscountCents;
}

/// <summary>Riga del riepilogo IVA di un documento.</summary>
public sealed record VatBreakdownLine(string Code, double Rate, long NetCents, long VatCents, long GrossCents);

/// <summary>Pagamento ricevuto in cassa o registrato su documento.</summary>
public sealed record PaymentInput(string Method, long AmountCents, string? Reference = null);
