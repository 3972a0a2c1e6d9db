/*
 * Immutable positional records carrying product write data and product list query filters, with no
 * validation or behaviour of their own.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// Callers that omit the last two arguments get GenerateBarcode false and CostBasis "unknown"; cost
/// and price are whole cents in long.
/// </summary>
public sealed record ProductUpsertRequest(
    string Code,
    string Barcode,
    string Description,
    string Kind,
    long? CategoryId,
    long? SubcategoryId,
    string? Brand,
    string? Model,
    string? Color,
    string Unit,
    string VatCode,
    long? CostCents,
    long PriceCents,
    long? SupplierId,
    string? SupplierCode,
    bool SerialTracked,
    bool ManageStock,
    double? ReorderLevel,
    string? Notes,
    bool PublishWeb,
    bool Active,
    IReadOnlyList<string> ExtraBarcodes,
    long? ExpectedVersion,
    bool GenerateBarcode = false,
    string CostBasis = "unknown");

/// <summary>
/// Omitting paging gives page 1 with 100 items; neither value is range-checked here.
/// </summary>
public sealed record ProductsQuery(
    string? Query,
    long? CategoryId,
    string? Kind,
    bool? Active,
    bool? LowStockOnly,
    string? SiteCode,
    int PageNumber = 1,
    int PageSize = 100);
