namespace BelviNex.Core.Domain;

/// <summary>Pratica telecom/mobile: attivazione di una nuova linea, portabilità,
/// ricondizionato, consegna SIM, ricarica, recesso o reclamo, gestita come caso operatore
/// (e non come semplice vendita). Stato iniziale <c>bozza</c>; kind <c>mobile</c>/<c>fisso</c>;
/// operation iniziale <c>nuova_linea</c>.
/// L'<c>ExternalRef</c> non è unico: gestori distinti possono avere lo stesso id interno.</summary>
public class TelecomCase
{
    public long Id { get; set; }
    public string SiteCode { get; set; } = "";
    public long? CustomerId { get; set; }
    public long? SaleId { get; set; }
    public string Kind { get; set; } = "mobile";
    public string Operation { get; set; } = "nuova_linea";
    public string Carrier { get; set; } = "";
    public long? OfferId { get; set; }
    public string? OfferName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? SimSerial { get; set; }
    public long? DeviceProductId { get; set; }
    public long? DeviceSerialUnitId { get; set; }
    /// <summary>
    /// The installment count and per-installment amount are both nullable. The upfront amount
    /// always has a value and defaults to 0.
    /// </summary>
    public int? Installments { get; set; }
    public long? InstallmentCents { get; set; }
    public long UpfrontCents { get; set; }
    public string? PaymentMethod { get; set; }
    /// <summary>
    /// The commission base and the store and operator commissions are separate nullable cent
    /// amounts.
    /// </summary>
    public long? CommissionBaseCents { get; set; }
    public long? CommissionCents { get; set; }
    public long? OperatorCommissionCents { get; set; }
    public long? OperatorId { get; set; }
    public string Status { get; set; } = "bozza";
    /// <summary>
    /// This is not a unique key, so look up by carrier and ExternalRef together, not by ExternalRef
    /// alone.
    /// </summary>
    public string? ExternalRef { get; set; }
    public string? Notes { get; set; }
    public string? ActivatedAt { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    /// <summary>
    /// A new case starts at version 1.
    /// </summary>
    public long Version { get; set; } = 1;
}
