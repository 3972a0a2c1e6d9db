/*
 * Describes one markup rule as data only: Scope defaults to "globale", Kind to "percentuale" and
 * RoundingStepCents to 0, and no code here applies Value, Priority or the rounding settings.
 */
namespace BelviNex.Core.Domain;

public class MarkupRule
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Scope { get; set; } = "globale";
    public string? ScopeValue { get; set; }
    public string Kind { get; set; } = "percentuale";
    public double Value { get; set; }
    public string RoundingMode { get; set; } = "nearest";
    public long RoundingStepCents { get; set; }
    public bool Active { get; set; } = true;
    public int Priority { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}
