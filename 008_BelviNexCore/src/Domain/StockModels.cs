/*
 * Defines stock data: products, per-site stock levels, stock movements and individually tracked
 * serial units. Quantities are double so fractional amounts fit, while prices and costs are whole
 * cents in long. Kind and movement type default to codes from ProductKinds and MovementTypes. No
 * stock arithmetic happens here.
 */
namespace BelviNex.Core.Domain;

public class Product
{
    public long Id { get; set; }
    public string? Barcode { get; set; }
    public string Code { get; set; } = "";
    public string Description { get; set; } = "";
    public long? CategoryId { get; set; }
    public long? SubcategoryId { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public string? Color { get; set; }
    public string Kind { get; set; } = ProductKinds.Vendita;
    public string? Unit { get; set; }
    public bool ManageStock { get; set; } = true;
    public string? VatCode { get; set; }
    /// <summary>
    /// The cost fields are all nullable, while PriceCents is required and defaults to 0, so a
    /// product can have a price with no known cost; CostBasis starts as "unknown".
    /// </summary>
    public long? CostCents { get; set; }
    public long? LastPurchaseCostCents { get; set; }
    public long? AvgCostCents { get; set; }
    public long? NetPriceCents { get; set; }
    public long PriceCents { get; set; }
    public long? SupplierId { get; set; }
    public string? SupplierCode { get; set; }
    public string CostBasis { get; set; } = "unknown";
    public bool SerialTracked { get; set; }
    public double? ReorderLevel { get; set; }
    public string? Notes { get; set; }
    public string? ImagePath { get; set; }
    public bool PublishWeb { get; set; }
    public bool Active { get; set; } = true;
    public string? Source { get; set; }
    public string? SourceKey { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public long Version { get; set; } = 1;
}

/// <summary>
/// StockLevel has no Id; ProductId and SiteCode are its only identifying fields. Reserved is held
/// apart from Quantity, and no available amount is worked out here.
/// </summary>
public class StockLevel
{
    public long ProductId { get; set; }
    public string SiteCode { get; set; } = "";
    public double Quantity { get; set; }
    public double Reserved { get; set; }
    public string? Location { get; set; }
    public double? MinQuantity { get; set; }
    public string? UpdatedAt { get; set; }
}

public class StockMovement
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public string SiteCode { get; set; } = "";
    /// <summary>
    /// An unset movement type defaults to Rettifica, so a movement built without a type is stored
    /// as that code.
    /// </summary>
    public string MovementType { get; set; } = MovementTypes.Rettifica;
    public double QuantityDelta { get; set; }
    public long? UnitCostCents { get; set; }
    public string? Reason { get; set; }
    public string? RefType { get; set; }
    public long? RefId { get; set; }
    public string? CounterpartSiteCode { get; set; }
    public long? OperatorId { get; set; }
    public long? TerminalId { get; set; }
    public string? Source { get; set; }
    public string? SourceKey { get; set; }
    public string CreatedAt { get; set; } = "";
}

public class SerialUnit
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public string? Serial { get; set; }
    public string? Imei { get; set; }
    public string? SiteCode { get; set; }
    /// <summary>
    /// Serial and Imei are both nullable, and Status starts as "disponibile", a code not drawn from
    /// any constants class in these files.
    /// </summary>
    public string Status { get; set; } = "disponibile";
    public string? PurchaseRef { get; set; }
    public long? PurchaseCostCents { get; set; }
    public long? SaleLineId { get; set; }
    public string? Notes { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public long Version { get; set; } = 1;
}
