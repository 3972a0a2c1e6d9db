/*
 * Immutable records hold one document's header, totals, rows and per-VAT-code summary, linking
 * rows to products and the document to a customer through string source keys.
 */
using System.Collections.Generic;

namespace BelviNex.Danea;

/// <summary>
/// PurchasePrice is nullable, so a row may have no purchase price at all.
/// </summary>
public sealed record DaneaDocumentRow(
    string SourceKey,
    string ProductSourceKey,
    string ProductCode,
    string Description,
    decimal Quantity,
    decimal NetPrice,
    decimal GrossPrice,
    string VatCode,
    decimal NetTotal,
    decimal GrossTotal,
    bool MovesStock,
    decimal? PurchasePrice);

/// <summary>
/// Date and PrintedAt stay strings, so nothing parses or checks them here; record equality compares
/// the Rows and VatSummary lists by reference, not by their contents.
/// </summary>
public sealed record DaneaDocument(
    string SourceKey,
    string Type,
    long Number,
    string Numbering,
    string Date,
    string PrintedAt,
    string CustomerSourceKey,
    string Warehouse,
    decimal NetTotal,
    decimal VatTotal,
    decimal GrossTotal,
    string Payment,
    string Notes,
    string InternalNotes,
    string Extra1,
    string Extra2,
    string Extra3,
    string Extra4,
    IReadOnlyList<DaneaDocumentRow> Rows,
    IReadOnlyList<(string VatCode, decimal Net, decimal Vat)> VatSummary);
