/*
 * Bundles a site code, optional filters and paging, defaulting to active-only, page 1, 50 per
 * page.
 */
namespace BelviNex.Core.Contracts;

public sealed record RepairsQuery(
    string SiteCode,
    string? Status,
    string? Query,
    long? CustomerId,
    bool ActiveOnly = true,
    int PageNumber = 1,
    int PageSize = 50);
