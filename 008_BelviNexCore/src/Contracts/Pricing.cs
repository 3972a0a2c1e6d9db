/*
 * Request and result records for price suggestions, with money held as whole cents in long values.
 */
namespace BelviNex.Core.Contracts
{
    public sealed record PriceSuggestRequest(
        long CostCents,
        string VatCode,
        long? ProductId,
        string? CategoryName,
        string? Brand,
        long? SupplierId);

    /// <summary>
    /// RuleId is nullable, so a suggestion can carry no rule.
    /// </summary>
    public sealed record PriceSuggestionDto(
        long CostCents,
        long NetCents,
        long VatCents,
        long GrossCents,
        long MarkupCents,
        double MarginPercent,
        double VatRate,
        string Explanation,
        long? RuleId);
}
