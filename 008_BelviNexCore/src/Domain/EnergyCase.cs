namespace BelviNex.Core.Domain;

/// <summary>Pratica luce/gas: stato iniziale <c>bozza</c>, con <c>Deadline</c> per la
/// scadenza. Registra i dati di ingresso/calcolo usati per la comparatività delle offerte.</summary>
public class EnergyCase
{
    public long Id { get; set; }
    public string SiteCode { get; set; } = "";
    public long? CustomerId { get; set; }
    public string Kind { get; set; } = "luce";               // luce | gas | dual
    public string Status { get; set; } = "bozza";
    /// <summary>
    /// POD identifies the electricity supply and PDR the gas supply. A dual case may carry both.
    /// </summary>
    public string? Pod { get; set; }
    public string? Pdr { get; set; }
    public string? CurrentProvider { get; set; }
    /// <summary>
    /// Annual consumption is stored in kWh for electricity and Smc for gas. Either may be null
    /// depending on Kind.
    /// </summary>
    public double? AnnualKwh { get; set; }
    public double? AnnualSmc { get; set; }
    public long? BillAmountCents { get; set; }
    public string? OfferProvider { get; set; }
    public string? OfferName { get; set; }
    public string? OfferTermsJson { get; set; }
    public string? ComparisonJson { get; set; }
    public long? EstimatedSavingCents { get; set; }
    public long? CommissionCents { get; set; }
    /// <summary>
    /// The deadline is stored as text and is null when the case has no deadline.
    /// </summary>
    public string? Deadline { get; set; }
    public long? OperatorId { get; set; }
    public string? Notes { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public long Version { get; set; } = 1;
}
