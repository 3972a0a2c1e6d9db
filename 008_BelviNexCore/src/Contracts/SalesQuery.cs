namespace BelviNex.Core.Contracts;

// Фильтр выборки продаж. IncludeInternal=true включает внутренние чеки, которые по умолчанию скрыты.
public sealed record SalesQuery(string SiteCode, string From, string To, long? CustomerId, string Query, string Status,
    int PageNumber = 1, int PageSize = 50, bool IncludeInternal = false);
