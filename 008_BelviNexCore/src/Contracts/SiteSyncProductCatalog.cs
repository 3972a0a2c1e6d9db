using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>One live listing exposed to the static site.</summary>
public sealed record SiteSyncProduct(
    string Id,
    string Brand,
    string Name,
    string Category,
    long PriceCents,
    bool VatIncluded,
    IReadOnlyList<string> Colors,
    IReadOnlyList<string> Specs,
    string ImageKey,
    string SourceDate,
    string Availability,
    IReadOnlyList<string> AvailableStores,
    bool Live);

/// <summary>One live store/local-pickup quantity row with its verified product price.</summary>
public sealed record SiteSyncStock(
    string Code,
    long PriceCents,
    string Store,
    long Quantity);

/// <summary>Full atomic replacement payload for the website's live catalog.</summary>
public sealed record SiteSyncSnapshot(
    long Revision,
    string GeneratedAt,
    bool CatalogReady,
    IReadOnlyList<SiteSyncProduct> Products,
    IReadOnlyList<SiteSyncStock> Stock);
