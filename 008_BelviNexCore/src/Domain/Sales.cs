namespace BelviNex.Core.Domain;

/// <summary>Testata di una vendita di banco registrata dal POS. I totali sono gli snapshot
/// immutabili al momento dell'emissione; <see cref="Status"/> e <see cref="Version"/>
/// reggono l'annullamento per compensazione. <c>Source/SourceKey</c> consentono il
/// pairing con le fatture di sistema importate dal terminale POS.</summary>
public class Sale
{
    public long Id { get; set; }
    public string Numbering { get; set; } = "";
    public long Number { get; set; }
    public string SiteCode { get; set; } = "";
    public long? OperatorId { get; set; }
    public long? TerminalId { get; set; }
    public long? CustomerId { get; set; }
    public string DocumentType { get; set; } = "vendita_banco";
    public string Status { get; set; } = "completata";
    /// <summary>
    /// The business date is kept as text and stays empty until it is set. Cash closures are grouped
    /// by the same site and date pair.
    /// </summary>
    public string BusinessDate { get; set; } = "";
    /// <summary>
    /// Amounts are integer cents in a long, so 12.50 is stored as 1250. Subtotal, discount and
    /// total are frozen when the sale is issued.
    /// </summary>
    public long SubtotalCents { get; set; }
    public long DiscountCents { get; set; }
    public long TotalCents { get; set; }
    /// <summary>Riepilogo IVA congelato all'emissione (JSON), immutabile.</summary>
    public string? VatBreakdownJson { get; set; }
    public string? FiscalReference { get; set; }
    public string? Notes { get; set; }
    public long? RepairId { get; set; }
    /// <summary>
    /// This is nullable, so sales created without an idempotency key leave it empty.
    /// </summary>
    public string? IdempotencyKey { get; set; }
    /// <summary>
    /// Source and SourceKey together identify the imported POS invoice paired with this sale. Both
    /// stay null for sales that are not paired.
    /// </summary>
    public string? Source { get; set; }
    public string? SourceKey { get; set; }
    public string FiscalStatus { get; set; } = "non_richiesto";
    public string? CancelledAt { get; set; }
    public long? CancelledBy { get; set; }
    public string? CancelReason { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    /// <summary>
    /// A new sale starts at version 1. Together with Status, it drives cancellation by
    /// compensation.
    /// </summary>
    public long Version { get; set; } = 1;
}

/// <summary>Riga di vendita. Quantità = 1 per gli item seriali; sconto e IVA appartengono
/// alla riga; il costo puntuale è lo snapshot del COGS al momento dell'emissione.
/// <c>ReturnedQuantity</c> traccia il cumulativo reso e <c>SourceKey</c> la chiave
/// riconciliabile nel legacy.</summary>
public class SaleLine
{
    public long Id { get; set; }
    public long SaleId { get; set; }
    public int LineNo { get; set; }
    /// <summary>prodotto | ricarica | servizio</summary>
    public string Kind { get; set; } = "prodotto";
    public long? ProductId { get; set; }
    public long? SerialUnitId { get; set; }
    public string Description { get; set; } = "";
    /// <summary>
    /// Quantity is a double, so fractional quantities are possible. Serial items keep it at 1.
    /// </summary>
    public double Quantity { get; set; } = 1;
    public long UnitPriceCents { get; set; }
    public long DiscountCents { get; set; }
    public long TotalCents { get; set; }
    public string? VatCode { get; set; }
    public long VatCents { get; set; }
    public long? CostCents { get; set; }
    /// <summary>
    /// This is the running total returned across all returns of the line, starting at 0.
    /// </summary>
    public double ReturnedQuantity { get; set; }
    public string? SourceKey { get; set; }
}

/// <summary>Pagamento di una vendita. Le vendite possono avere più pagamenti.</summary>
public class Payment
{
    public long Id { get; set; }
    public long SaleId { get; set; }
    public string Method { get; set; } = "contanti";
    public long AmountCents { get; set; }
    public string? Reference { get; set; }
    public string CreatedAt { get; set; } = "";
}

/// <summary>
/// Return against a sale. SaleLineId is nullable, so a return can be recorded without naming a
/// line.
/// </summary>
public class SaleReturn
{
    public long Id { get; set; }
    public long SaleId { get; set; }
    public long? SaleLineId { get; set; }
    public double Quantity { get; set; }
    public long AmountCents { get; set; }
    /// <summary>
    /// Returned goods go back to stock unless this is explicitly set to false.
    /// </summary>
    public bool Restock { get; set; } = true;
    public string? RefundMethod { get; set; }
    public string? Reason { get; set; }
    public long? OperatorId { get; set; }
    public long? TerminalId { get; set; }
    public string CreatedAt { get; set; } = "";
}

/// <summary>Chiusura di cassa per sede e giorno di lavoro. <c>Status</c>:
/// aperta | chiusa | riaperta.</summary>
public class CashClosure
{
    public long Id { get; set; }
    public string SiteCode { get; set; } = "";
    public string BusinessDate { get; set; } = "";
    public long? OperatorId { get; set; }
    public string Status { get; set; } = "aperta";
    public string? OpenedAt { get; set; }
    public string? ClosedAt { get; set; }
    public long SalesCount { get; set; }
    public long TotalCents { get; set; }
    public long CashCents { get; set; }
    public long CardCents { get; set; }
    public long OtherCents { get; set; }
    public long ReturnsCents { get; set; }
    /// <summary>
    /// The counted cash and the difference are both nullable, separate from the computed CashCents.
    /// </summary>
    public long? CashCountedCents { get; set; }
    public long? DifferenceCents { get; set; }
    public string? Notes { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    /// <summary>
    /// A new closure starts at version 1.
    /// </summary>
    public long Version { get; set; } = 1;
}
