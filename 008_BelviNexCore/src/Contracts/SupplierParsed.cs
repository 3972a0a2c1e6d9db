using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>Parsed listino/fattura supplier data, produced by supplier profiles.</summary>
public sealed record SupplierParsed(
    string Profile,
    string Supplier,
    string? SourceDate,
    IReadOnlyList<SupplierParsedItem> Items,
    IReadOnlyList<string> Warnings);

/// <summary>Single item extracted from a supplier listino/fattura page.</summary>
public sealed record SupplierParsedItem(
    int Page,
    string? Description,
    string? Brand,
    long? CostCents,
    string? VatBasis,
    string? Availability,
    string? RawText);
