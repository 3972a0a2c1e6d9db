/*
 * An immutable statistics result for a site over a date range, holding totals, per-period rows and
 * breakdowns by several dimensions.
 */
using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
public sealed record StatisticsDto(
    string SiteCode,
    string From,
    string To,
    string Grouping,
    bool CostsIncluded,
    StatTotalsDto Totals,
    IReadOnlyList<StatPeriodDto> Periods,
    IReadOnlyList<StatGroupDto> BySite,
    IReadOnlyList<StatGroupDto> ByOperator,
    IReadOnlyList<StatGroupDto> ByCategory,
    IReadOnlyList<StatGroupDto> ByLineKind,
    IReadOnlyList<StatGroupDto> ByPaymentMethod,
    IReadOnlyList<StatGroupDto> ByDocumentType,
    IReadOnlyList<StatProductDto> TopProducts,
    StatRepairsDto Repairs,
    StatTelecomDto Telecom,
    string GeneratedAt);
