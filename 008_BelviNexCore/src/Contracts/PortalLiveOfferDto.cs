using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Offerta del portale, restituita per lookup per id dell'anagrafica.
/// </summary>
public sealed record PortalLiveOfferDto(
    long Id,
    string Portal,
    [property: JsonPropertyName("api_id")] string ApiId,
    string Category,
    string Title,
    string Details,
    [property: JsonPropertyName("price_text")] string PriceText,
    [property: JsonPropertyName("product_url")] string ProductUrl,
    [property: JsonPropertyName("created_at")] string CreatedAt);

/// <summary>Risposta del lookup per id dell'anagrafica: le offerte del portale per quell'utenza.</summary>
public sealed record PortalLiveOffersDto(
    string Portal,
    [property: JsonPropertyName("lookup_id")] long LookupId,
    IReadOnlyList<PortalLiveOfferDto> Offers);
