namespace BelviNex.Danea;

/// <summary>Una riga di stock GIA' aggregata per magazzino (somma i lotti).</summary>
public sealed record DaneaStockLevel(string ProductSourceKey, string Warehouse, decimal Loaded, decimal Unloaded, decimal Reserved, string Location, decimal? MinStock);

/// <summary>Un movimento di magazzino (carico/scarico) gia' risolto sul prodotto.</summary>
public sealed record DaneaMovement(
    string SourceKey, string ProductSourceKey, string Warehouse, string Date,
    decimal Loaded, decimal Unloaded, decimal? NetPrice, string RowSourceKey, string Notes);

/// <summary>Un codice IVA (aliquota/tipo/descrizione). Produzione dal legacy <c>VatCode::SpecialFields</c>.</summary>
public sealed record DaneaVat(string Code, double Rate, string Kind, string Description, long? EcrDepartment);

/// <summary>
/// Uno "snapshot consistente" dell'archivio Danea, pronto per la trasposizione nel dominio. E' la
/// materia comune delle due sorgenti: il legacy (1 tipo alla volta, ereditato) e l'MD documentale
/// (tutto insieme per documento).
/// </summary>
public sealed record DaneaDataset(
    IReadOnlyList<DaneaVat> VatCodes,
    IReadOnlyList<(string Code, string Name)> Categories,
    IReadOnlyList<(string Code, string Name, bool IsDefault)> PriceLists,
    IReadOnlyList<DaneaCustomer> Customers,
    IReadOnlyList<DaneaProduct> Products,
    IReadOnlyList<DaneaStockLevel> StockLevels,
    IReadOnlyList<DaneaDocument> Documents,
    IReadOnlyList<DaneaMovement> Movements,
    IReadOnlyList<string> Warnings,
    string SourceDescription);
