namespace BelviNex.Core.Domain;

/// <summary>Intervento di assistenza: un dispositivo del cliente in una sede. Stati
/// <c>accettato → in_lavorazione → completato → consegnato</c> con uscita terminale
/// <c>annullato</c>. Il pezzo usato passa per il magazzino con
/// <see cref="RepairPart"/>; la <see cref="CurrentSiteCode"/> segue il dispositivo.</summary>
public class Repair
{
    public long Id { get; set; }
    public string Numbering { get; set; } = "";
    public long Number { get; set; }
    public string SiteCode { get; set; } = "";
    /// <summary>Sede corrente del dispositivo in assistenza; se null, la sede
    /// d'accettazione (<see cref="SiteCode"/>).</summary>
    public string? CurrentSiteCode { get; set; }
    /// <summary>
    /// The custody site falls back to the acceptance site. With SiteCode "A" and CurrentSiteCode
    /// null it yields "A"; once CurrentSiteCode is "B" it yields "B".
    /// </summary>
    public string CustodySite => CurrentSiteCode ?? SiteCode;
    public long? CustomerId { get; set; }
    public string Status { get; set; } = "accettato";
    public string? DeviceType { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public string? Imei { get; set; }
    public string? Serial { get; set; }
    public string? Color { get; set; }
    /// <summary>Difetto lamentato dal cliente.</summary>
    public string Issue { get; set; } = "";
    public string? CosmeticState { get; set; }
    public string? Accessories { get; set; }
    public string? Diagnosis { get; set; }
    public string? WorkPerformed { get; set; }
    public string? Notes { get; set; }
    public string? InternalNotes { get; set; }
    /// <summary>
    /// The estimate and the final total are nullable, but the deposit always has a value and
    /// defaults to 0.
    /// </summary>
    public long? EstimateCents { get; set; }
    public long DepositCents { get; set; }
    public long? TotalCents { get; set; }
    public long? TechnicianId { get; set; }
    public long? OperatorId { get; set; }
    public long? TerminalId { get; set; }
    public string? PromisedAt { get; set; }
    public string? CompletedAt { get; set; }
    public string? DeliveredAt { get; set; }
    public string? CancelledAt { get; set; }
    public string? CancelReason { get; set; }
    /// <summary>Vendita collegata alla consegna della riparazione.</summary>
    public long? SaleId { get; set; }
    public string? IdempotencyKey { get; set; }
    public string? Source { get; set; }
    public string? SourceKey { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    /// <summary>
    /// A new repair starts at version 1.
    /// </summary>
    public long Version { get; set; } = 1;
}

/// <summary>Pezzo impiegato in una riparazione. <see cref="StockSiteCode"/> è la sede di
/// magazzino da cui è stato prelevato (può essere diversa dalla sede della riparazione).</summary>
public class RepairPart
{
    public long Id { get; set; }
    public long RepairId { get; set; }
    public long? ProductId { get; set; }
    public string Description { get; set; } = "";
    public double Quantity { get; set; } = 1;
    public long? UnitCostCents { get; set; }
    public long? UnitPriceCents { get; set; }
    /// <summary>
    /// A new part starts in the "prenotato" state. MovementId stays nullable until a stock movement
    /// is linked.
    /// </summary>
    public string Status { get; set; } = "prenotato";
    public long? MovementId { get; set; }
    /// <summary>
    /// When null, no separate stock site is recorded for the part.
    /// </summary>
    public string? StockSiteCode { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}
