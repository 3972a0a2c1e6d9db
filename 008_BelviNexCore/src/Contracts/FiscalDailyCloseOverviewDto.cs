namespace BelviNex.Core.Contracts;

/// <summary>
/// Vue "fin de journee" : totaux, dernier Z10, ventes incertaines, bouton Z10 direct.
/// </summary>
public sealed record FiscalDailyCloseOverviewDto(
    string SiteCode,
    string Day,
    FiscalDaySummaryDto Summary,
    FiscalDailyClosureDto? Last,
    IReadOnlyList<FiscalUnresolvedSaleDto> UnresolvedSales,
    bool DirectZ10Supported,
    string DirectZ10Message,
    IReadOnlyList<string> ManualSteps);
