namespace BelviNex.Core.Domain;

/// <summary>Listino fornitore ricevuto dall'admin (webhook inbound / import XML-CSV /
/// immissione manuale) per confronti e margini.</summary>
public class SupplierPriceList
{
    public long Id { get; set; }
    public long? SupplierId { get; set; }   // null = fornitore non censito (importato a parte)
    public string FileName { get; set; } = "";
    /// <summary>
    /// A hash of the received file. The same value on two lists points to the same file content.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public string ReceivedAt { get; set; } = "";
    /// <summary>
    /// Count of items recorded for this list.
    /// </summary>
    public long ItemsCount { get; set; }
    public string Source { get; set; } = "manuale";   // webhook | import_xml_csv | manuale
    public string Status { get; set; } = "ricevuto";  // ricevuto | elaborato | importato
    public string? Notes { get; set; }
    public string CreatedAt { get; set; } = "";
}

public class SupplierPriceItem
{
    public long Id { get; set; }
    public long PriceListId { get; set; }
    public string? SupplierCode { get; set; }   // SKU del fornitore
    public string Description { get; set; } = "";
    public string? Brand { get; set; }
    public long? CostCents { get; set; }
    public string? Availability { get; set; }
    public long? SuggestedPriceCents { get; set; }
    /// <summary>
    /// This stays null until the supplier item is matched to a product. NeedsReview flags items
    /// that need a manual check.
    /// </summary>
    public long? MatchedProductId { get; set; }
    public bool NeedsReview { get; set; }
    public string? RawLine { get; set; }              // riga originale per controllo
}
