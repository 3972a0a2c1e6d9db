/*
 * Immutable records that carry markup rule data; scope, kind and rounding mode are plain strings
 * with no checks here.
 */
namespace BelviNex.Core.Contracts
{
    public sealed record MarkupRuleDto(
        long Id,
        string Name,
        string Scope,
        string? ScopeValue,
        string Kind,
        double Value,
        long RoundingStepCents,
        string RoundingMode,
        int Priority,
        bool Active);

    /// <summary>
    /// Has the same fields as MarkupRuleDto but no Id.
    /// </summary>
    public sealed record MarkupRuleUpsertRequest(
        string Name,
        string Scope,
        string? ScopeValue,
        string Kind,
        double Value,
        long RoundingStepCents,
        string RoundingMode,
        int Priority,
        bool Active);
}
