/*
 * Immutable data records for supplier documents: an import summary, its editable offer rows, both
 * combined, and the review and publish request bodies, which each carry an expected revision.
 */
using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>Summary of an imported supplier document.</summary>
public sealed record SupplierImportInfo(
    long Id,
    string Supplier,
    string FileName,
    string SourceDate,
    string ReceivedAt,
    string Status,
    long Revision,
    int ItemsCount,
    string WarningsJson);

/// <summary>An editable supplier offer row.</summary>
public sealed record SupplierOffer(
    long Id,
    int Page,
    string Description,
    string Brand,
    long? CostCents,
    string VatBasis,
    string Availability,
    long? PublicPriceCents,
    bool Reviewed,
    bool Enabled);

/// <summary>
/// Combines one document summary with its offer rows for a single response.
/// </summary>
public sealed record SupplierImportDetail(
    SupplierImportInfo Document,
    IReadOnlyList<SupplierOffer> Items);

/// <summary>
/// Sends edited offer rows together with the revision value the caller expects.
/// </summary>
public sealed record SupplierReviewRequest(
    long ExpectedRevision,
    IReadOnlyList<SupplierOffer> Items);

/// <summary>
/// Carries only values; these records hold no logic that checks the two flags.
/// </summary>
public sealed record SupplierPublishRequest(
    long ExpectedRevision,
    bool Confirmed,
    bool AcknowledgeDatedDocument);
