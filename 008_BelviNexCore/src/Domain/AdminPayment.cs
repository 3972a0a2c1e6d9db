namespace BelviNex.Core.Domain;

/// <summary>Pagamento amministrativo: scadenze per i flussi di cassa previsionali.
/// Importo in centesimi. Categoria: energia | dipendenti | iva | tasse | fornitori | altro.</summary>
public class AdminPayment
{
    public long Id { get; set; }
    public string Category { get; set; } = "altro";
    public string Description { get; set; } = "";
    public string? Counterpart { get; set; }
    public long AmountCents { get; set; }
    /// <summary>
    /// The due date is kept as text and stays empty until it is set.
    /// </summary>
    public string DueDate { get; set; } = "";
    public string Status { get; set; } = "da_pagare";    // da_pagare | pagato | annullato
    public string Recurrence { get; set; } = "nessuna";  // nessuna | mensile | annuale
    public string? SiteCode { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    /// <summary>
    /// A new payment starts at version 1.
    /// </summary>
    public long Version { get; set; } = 1;
    // Serie di ricorrenza a cui appartiene il pagamento; assente per i pagamenti semplici.
    public long? SeriesId { get; set; }
    /// <summary>
    /// The paid amount is tracked apart from AmountCents and starts at 0.
    /// </summary>
    public long PaidCents { get; set; }
    public string? PaidAt { get; set; }
    /// <summary>
    /// True once any amount has been paid, fully or in part.
    /// </summary>
    public bool Paid => PaidCents > 0;
    public string? Notes { get; set; }
    // Provenienza per gli archivi sorgente; assenti per i pagamenti locali.
    public long? OwnerId { get; set; }
    public string? RequestId { get; set; }
    // Allegato collegato al pagamento; assente per i pagamenti semplici.
    public long? AttachmentId { get; set; }
}
