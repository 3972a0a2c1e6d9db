namespace BelviNex.Core.Domain;

/// <summary>Stampa operativa da terminale: la sede accoda un job (ricevuta, etichetta),
/// una stampante del terminale lo esegue.</summary>
public class PrintJob
{
    public long Id { get; set; }
    public string SiteCode { get; set; } = "";
    public long? TerminalId { get; set; }
    public string Kind { get; set; } = "ricevuta";   // ricevuta | etichetta
    public string PayloadJson { get; set; } = "{}";
    /// <summary>
    /// Copies defaults to 1, and Attempts counts execution attempts starting from 0.
    /// </summary>
    public int Copies { get; set; } = 1;
    public string Status { get; set; } = "in_coda";
    public string? PrinterName { get; set; }
    public string? ErrorMessage { get; set; }
    public int Attempts { get; set; }
    public long? CreatedBy { get; set; }
    // Lease del worker di stampa: alla scadenza il job torna recuperabile.
    public string? ClaimToken { get; set; }
    public string? LeaseExpiresAt { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    /// <summary>
    /// A new job starts at version 1.
    /// </summary>
    public long Version { get; set; } = 1;
}
