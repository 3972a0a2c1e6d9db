/*
 * Picks the markup rule that applies to a product and turns a cost in cents into a suggested net,
 * VAT and gross price. Suggest calls SelectRule, which keeps active rules accepted by Matches and
 * ranks them. It applies that rule's markup, adds VAT through VatMath, and may round the gross and
 * derive the net back from it. Analyze breaks down a gross price already chosen, and both return a
 * PriceSuggestion.
 */
namespace BelviNex.Core.Logic;

using BelviNex.Core.Domain;

/// <summary>Selezione regola ricarico e calcolo prezzo.
/// Specificita' prodotto(5) > fornitore(4) > marca(3) > categoria(2) > globale(1);
/// a parita' vince la priorita' piu' alta, poi l'id piu' basso.</summary>
public static class PriceCalculator
{
    /// <summary>
    /// Scopes missing from this table rank 0, though Matches already rejects them.
    /// </summary>
    private static readonly Dictionary<string, int> ScopeRank = new()
    { ["prodotto"] = 5, ["fornitore"] = 4, ["marca"] = 3, ["categoria"] = 2, ["globale"] = 1 };

    /// <summary>
    /// Returns null when no active rule matches. Scope outranks priority, so a product rule with
    /// priority 1 beats a global rule with priority 10.
    /// </summary>
    public static MarkupRule? SelectRule(IEnumerable<MarkupRule> rules, PricingContext context)
        => rules
            .Where(rule => rule.Active && Matches(rule, context))
            .OrderByDescending(rule => ScopeRank.GetValueOrDefault(rule.Scope, 0))
            .ThenByDescending(rule => rule.Priority)
            .ThenBy(rule => rule.Id)
            .FirstOrDefault();

    // Percentuale: costo + costo * pct/100; Fisso: costo + valore. Poi IVA inclusa
    // e arrotondamento.
    public static PriceSuggestion Suggest(long costCents, double vatRate,
        IEnumerable<MarkupRule> rules, PricingContext context)
    {
        if (costCents < 0) throw new ValidationException("Il costo non può essere negativo.");
        var rule = SelectRule(rules, context);
        long net = costCents;
        // Any Kind other than "fisso" is a percentage. Example: cost 1000 cents and Value 25 give
        // 1250 cents net, while a fixed Value of 2.5 adds 250 cents.
        if (rule is not null)
            net = rule.Kind == "fisso"
                ? costCents + (long)Math.Round(rule.Value * 100, MidpointRounding.AwayFromZero)
                : Money.RoundCents((decimal)costCents
                                    * (decimal.One + (decimal)rule.Value / new decimal(100)));
        var gross = VatMath.GrossFromNet(net, vatRate);
        // A step of zero or less skips rounding, so the gross stays as VatMath computed it.
        if (rule is { RoundingStepCents: > 0 })
        {
            // Con l'arrotondamento il lordo arrotondato e' il prezzo finale
            // e il netto viene ricavato da quel lordo.
            gross = PriceRounding.Apply(gross, rule.RoundingStepCents, rule.RoundingMode);
            net = VatMath.NetFromGross(gross, vatRate);
        }
        // VAT is taken as the difference, so net plus VAT always equals gross even after rounding.
        var vat = gross - net;
        var markup = net - costCents;
        // The margin is measured on net, not on cost. For example, cost 1000 and net 1250 give a
        // markup of 250 and 20.0 percent. A net of zero yields 0 rather than dividing by zero.
        var pct = net > 0 ? Math.Round(markup * 100.0 / net, 2) : 0.0;
        return new PriceSuggestion(costCents, net, vat, gross, markup, pct, vatRate, rule);
    }

    // Riepilogo di un prezzo lordo gia' scelto, senza regola applicata.
    public static PriceSuggestion Analyze(long costCents, long grossCents, double vatRate)
    {
        var (net, vat) = VatMath.SplitGross(grossCents, vatRate);
        // The markup is negative when the chosen gross leaves a net below cost.
        var markup = net - costCents;
        var pct = net > 0 ? Math.Round(markup * 100.0 / net, 2) : 0.0;
        return new PriceSuggestion(costCents, net, vat, grossCents, markup, pct, vatRate, null);
    }

    /// <summary>
    /// Category and brand compare ignoring case. Supplier and product compare ScopeValue exactly
    /// with the id's text.
    /// </summary>
    private static bool Matches(MarkupRule rule, PricingContext context) => rule.Scope switch
    {
        "globale" => true,
        "categoria" => context.CategoryName is not null
                       && string.Equals(rule.ScopeValue, context.CategoryName, StringComparison.OrdinalIgnoreCase),
        "marca" => context.Brand is not null
                   && string.Equals(rule.ScopeValue, context.Brand, StringComparison.OrdinalIgnoreCase),
        "fornitore" => context.SupplierId.HasValue
                       && rule.ScopeValue == context.SupplierId.Value.ToString(),
        "prodotto" => context.ProductId.HasValue
                      && rule.ScopeValue == context.ProductId.Value.ToString(),
        _ => false,
    };
}

/// <summary>Prezzo proposto dal motore ricarici: ricarico, poi IVA e arrotondamento.</summary>
public sealed record PriceSuggestion(
    long CostCents,
    long NetCents,
    long VatCents,
    long GrossCents,
    long MarkupCents,
    double MarginPercent,
    double VatRate,
    MarkupRule? AppliedRule)
{
    public string Explanation => AppliedRule is null
        ? "Nessuna regola di ricarico attiva: prezzo = costo + IVA."
        : $"Regola «{AppliedRule.Name}» ({AppliedRule.Scope}{(AppliedRule.ScopeValue is null ? "" : " " + AppliedRule.ScopeValue)}): " +
          (AppliedRule.Kind == "fisso"
              ? "ricarico fisso " + Money.Format((long)Math.Round(AppliedRule.Value * 100))
              : $"ricarico {AppliedRule.Value:0.##}%") +
          (AppliedRule.RoundingStepCents > 0
              ? $", arrotondamento a {Money.Format(AppliedRule.RoundingStepCents)} ({AppliedRule.RoundingMode})"
              : "") + ".";
}
