using System.Collections.Generic;
using System.Linq;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Flat product view used by the products grid and the item editor. Prices
/// are integer cents (foundation invariant — never float money); VatRate is
/// the only fractional value (0.22 = 22%).
/// </summary>
public sealed record ProductDto(
    long Id,
    string Code,
    string Barcode,
    string Description,
    string Kind,
    long? CategoryId,
    string? CategoryName,
    long? SubcategoryId,
    string? SubcategoryName,
    string? Brand,
    string? Model,
    string? Color,
    string Unit,
    string VatCode,
    double VatRate,
    long? CostCents,
    long? LastPurchaseCostCents,
    long? NetPriceCents,
    long PriceCents,
    long? SupplierId,
    string? SupplierName,
    string? SupplierCode,
    bool SerialTracked,
    bool ManageStock,
    double? ReorderLevel,
    string? Notes,
    bool PublishWeb,
    bool Active,
    IReadOnlyList<StockLevelDto> Stock,
    IReadOnlyList<string> ExtraBarcodes,
    string CreatedAt,
    string UpdatedAt,
    long Version,
    /// <summary>
    /// Where <see cref="CostCents"/> comes from (docs §10.14 cost2price):
    /// "supplier" | "purchase" | "vat" | "unknown". Drives the items ✓/?
    /// cost chip and tells C# when to re-derive list = cost × multiple.
    /// </summary>
    string CostBasis = "unknown")
{
    /// <summary>
    /// Sums every stock row, so an empty Stock list gives 0. Quantities are doubles, so fractional
    /// units add up as they are; for example rows of 2.5 and 3 give 5.5.
    /// </summary>
    public double TotalQuantity => Stock.Sum(s => s.Quantity);

    /// <summary>
    /// Matches the site code exactly and case-sensitively, and takes only the first matching row. A
    /// site with no row reads as 0, the same as a site that holds no stock.
    /// </summary>
    public double QuantityAt(string siteCode) =>
        Stock.FirstOrDefault(s => s.SiteCode == siteCode)?.Quantity ?? 0;
}
