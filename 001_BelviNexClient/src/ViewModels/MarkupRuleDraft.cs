/*
 * Keeps an editable, text-backed copy of a markup rule for a bound form. From fills it from a rule
 * DTO by matching scope, kind and rounding-mode codes against the supplied choice lists. ToRequest
 * parses and checks the text back into an upsert request and throws ValidationException on bad
 * input.
 */
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelviNex.Client.ViewModels;

public sealed partial class MarkupRuleDraft : ObservableObject
{
    public long? Id { get; init; }
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private Choice _scope = null!;
    [ObservableProperty] private string _scopeValue = "";
    [ObservableProperty] private Choice _kind = null!;
    [ObservableProperty] private string _valueText = "";
    [ObservableProperty] private string _roundingStepText = "0,50";
    [ObservableProperty] private Choice _roundingMode = null!;
    [ObservableProperty] private string _priorityText = "10";
    [ObservableProperty] private bool _active = true;

    /// <summary>
    /// A code with no matching choice leaves that property null despite the null! marker. The value
    /// keeps at most two decimals, so 12.345 becomes "12.35".
    /// </summary>
    public static MarkupRuleDraft From(MarkupRuleDto r, IReadOnlyList<Choice> scopes, IReadOnlyList<Choice> kinds, IReadOnlyList<Choice> modes) => new()
    {
        Id = r.Id, Name = r.Name, Scope = scopes.FirstOrDefault(s => s.Code == r.Scope)!, ScopeValue = r.ScopeValue ?? "",
        Kind = kinds.FirstOrDefault(k => k.Code == r.Kind)!, ValueText = r.Value.ToString("0.##"),
        RoundingStepText = Money.Format(r.RoundingStepCents).Replace(" €", ""), RoundingMode = modes.FirstOrDefault(m => m.Code == r.RoundingMode)!,
        PriorityText = r.Priority.ToString(), Active = r.Active
    };

    public MarkupRuleUpsertRequest ToRequest()
    {
        if (string.IsNullOrWhiteSpace(Name)) throw new ValidationException("Nome regola mancante.");
        // Commas become dots so "12,5" parses as 12.5 under the invariant culture.
        if (!double.TryParse(ValueText.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value)) throw new ValidationException("Valore della regola non valido.");
        if (!Money.TryParseCents(RoundingStepText, out var step)) throw new ValidationException("Passo di arrotondamento non valido.");
        // An unparsable priority silently falls back to 10 instead of failing.
        var priority = int.TryParse(PriorityText, out var parsedPriority) ? parsedPriority : 10;
        // Null choices fall back to default codes, and a blank scope value is sent as null.
        return new MarkupRuleUpsertRequest(Name.Trim(), Scope?.Code ?? "globale", string.IsNullOrWhiteSpace(ScopeValue) ? null : ScopeValue.Trim(), Kind?.Code ?? "percentuale", value, step, RoundingMode?.Code ?? "nearest", priority, Active);
    }
}
