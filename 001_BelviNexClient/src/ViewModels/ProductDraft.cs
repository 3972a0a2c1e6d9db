using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Client.ViewModels;

/// <summary>The catalog form held as text + Choice/dto references instead of typed values —
/// how the form binds the fields, isolating the parse/format step in code where it can
/// be unit-tested. UI-facing text: money is parsed and formatted only through
/// <see cref="Money"/>, never displayed as a raw storage number.</summary>
public sealed partial class ProductDraft : ObservableObject
{
    /// <summary>Server id for an edit; null for a new item.</summary>
    public long? Id { get; init; }

    /// <summary>Optimistic-concurrency token from <see cref="ProductDto.Version"/>; sent only
    /// when editing an existing item.</summary>
    public long Version { get; init; }

    [ObservableProperty] private string _code = "";
    [ObservableProperty] private string _barcode = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private Choice? _kind;
    [ObservableProperty] private CategoryDto? _category;
    [ObservableProperty] private CategoryDto? _subcategory;
    [ObservableProperty] private string _brand = "";
    [ObservableProperty] private string _model = "";
    [ObservableProperty] private string _color = "";
    [ObservableProperty] private VatCodeDto? _vat;
    [ObservableProperty] private string _costText = "";
    [ObservableProperty] private bool _costIsNet;
    [ObservableProperty] private string _priceText = "";
    [ObservableProperty] private SupplierDto? _supplier;
    [ObservableProperty] private string _supplierCode = "";
    [ObservableProperty] private bool _serialTracked;
    [ObservableProperty] private bool _manageStock = true;
    [ObservableProperty] private string _reorderLevelText = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _publishWeb;
    [ObservableProperty] private bool _active = true;
    [ObservableProperty] private string _extraBarcodes = "";
    [ObservableProperty] private bool _generateBarcode;

    /// <summary>Build a draft from a server product, resolving each reference against the
    /// already-loaded catalogs so it reuses references the page already holds: the combobox
    /// selection equals the page's items, so the dropdown has something to bind/highlight
    /// instead of a detached duplicate.</summary>
    public static ProductDraft From(
        ProductDto p,
        IEnumerable<CategoryDto> categories,
        IEnumerable<VatCodeDto> vats,
        IEnumerable<SupplierDto> suppliers,
        IReadOnlyList<Choice> kinds)
    {
        // Both category and subcategory are looked up in one flat list, so a subcategory id
        // resolves at any depth of the tree; an id not found leaves the selection null.
        List<CategoryDto> flat = Flatten(categories).ToList();
        return new ProductDraft
        {
            Id = p.Id,
            Version = p.Version,
            CostIsNet = p.CostBasis == "net",
            Code = p.Code,
            Barcode = p.Barcode ?? "",
            Description = p.Description,
            Kind = kinds.FirstOrDefault(k => k.Code == p.Kind),
            Category = flat.FirstOrDefault(c => c.Id == p.CategoryId),
            Subcategory = flat.FirstOrDefault(c => c.Id == p.SubcategoryId),
            Brand = p.Brand ?? "",
            Model = p.Model ?? "",
            Color = p.Color ?? "",
            Vat = vats.FirstOrDefault(v => v.Code == p.VatCode),
            CostText = p.CostCents is { } c ? Money.Format(c).Replace(" €", "") : "",
            PriceText = Money.Format(p.PriceCents).Replace(" €", ""),
            Supplier = suppliers.FirstOrDefault(s => s.Id == p.SupplierId),
            SupplierCode = p.SupplierCode ?? "",
            SerialTracked = p.SerialTracked,
            ManageStock = p.ManageStock,
            ReorderLevelText = p.ReorderLevel?.ToString("0.##") ?? "",
            Notes = p.Notes ?? "",
            PublishWeb = p.PublishWeb,
            Active = p.Active,
            ExtraBarcodes = string.Join(", ", p.ExtraBarcodes),
        };
    }

    /// <summary>Category tree, depth-first (parents before their children) — the comboboxes
    /// search the flat list for a reference id.</summary>
    public static IEnumerable<CategoryDto> Flatten(IEnumerable<CategoryDto> categories)
    {
        foreach (CategoryDto c in categories)
        {
            yield return c;
            // Recursion descends only where children are present, giving parents before their
            // children.
            if (c.Children is not null)
                foreach (CategoryDto descendant in Flatten(c.Children))
                    yield return descendant;
        }
    }

    /// <summary>Assemble the wire DTO, validating and parsing every text field — throws
    /// <see cref="ValidationException"/> (Italian messages). CodeScope is the caller's
    /// (the page decides the new item's prefix), not the draft's.</summary>
    public ProductUpsertRequest ToRequest()
    {
        if (!Money.TryParseCents(PriceText, out long priceCents))
            throw new ValidationException("Prezzo di vendita non valido.");

        // A blank cost means no cost is sent, while a blank price always fails validation.
        long? costCents = null;
        if (!string.IsNullOrWhiteSpace(CostText))
        {
            if (!Money.TryParseCents(CostText, out long c)) throw new ValidationException("Costo non valido.");
            costCents = c;
        }

        double? reorderLevel = null;
        if (!string.IsNullOrWhiteSpace(ReorderLevelText))
        {
            // Comma becomes dot before an invariant parse, so "2,5" reads as 2.5. A field that
            // also holds a thousands dot, such as "1.234,5", becomes "1.234.5" and fails.
            if (!double.TryParse(ReorderLevelText.Replace(',', '.'),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out double rl))
                throw new ValidationException("Scorta minima non valida.");
            reorderLevel = rl;
        }

        // Separators are comma, semicolon, space and newline, so "A, B;C" yields three codes;
        // empty pieces and surrounding blanks are dropped, and a blank field gives an empty list.
        List<string> extras = ExtraBarcodes
            .Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        // Positional arguments must stay in the record's parameter order; the literal null sits in
        // its own slot and is never set from the draft. The version is sent only for an edit, so a
        // new item carries no concurrency token.
        return new ProductUpsertRequest(
            string.IsNullOrWhiteSpace(Code) ? null : Code.Trim(),
            string.IsNullOrWhiteSpace(Barcode) ? null : Barcode.Trim(),
            Description.Trim(),
            Kind?.Code ?? "vendita",
            Category?.Id,
            Subcategory?.Id,
            Clean(Brand),
            Clean(Model),
            Clean(Color),
            null,
            Vat?.Code,
            costCents,
            priceCents,
            Supplier?.Id,
            Clean(SupplierCode),
            SerialTracked,
            ManageStock,
            reorderLevel,
            Clean(Notes),
            PublishWeb,
            Active,
            extras,
            Id is not null ? Version : null,
            GenerateBarcode,
            CostIsNet ? "net" : "unknown");
    }

    /// <summary>
    /// Blank optional text is sent as null rather than as an empty string.
    /// </summary>
    private static string? Clean(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
