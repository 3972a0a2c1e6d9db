/*
 * Immutable records for product and customer data; they compare by value, except PriceLists, which
 * compares by dictionary reference.
 */
namespace BelviNex.Danea;

/// <summary>
/// PriceLists maps an integer key to an optional net and gross price pair, kept apart from
/// NetPrice1 and GrossPrice1.
/// </summary>
public sealed record DaneaProduct(
    string SourceKey,
    string Code,
    string? Barcode,
    string Description,
    string? Category,
    string? Subcategory,
    string? Brand,
    string? Unit,
    string? VatCode,
    decimal? Cost,
    decimal? NetPrice1,
    decimal? GrossPrice1,
    decimal? Quantity,
    string? Location,
    decimal? MinStock,
    bool ManageStock,
    string? Notes,
    string? SupplierCode,
    IReadOnlyDictionary<int, (decimal? NetPrice, decimal? GrossPrice)> PriceLists);

/// <summary>
/// IsSupplier lets one record type hold both customers and suppliers.
/// </summary>
public sealed record DaneaCustomer(
    string SourceKey,
    string Code,
    string Name,
    string? Address,
    string? Zip,
    string? City,
    string? Province,
    string? Country,
    string? TaxCode,
    string? VatNumber,
    string? Phone,
    string? Mobile,
    string? Email,
    string? Pec,
    string? Notes,
    bool IsSupplier);
