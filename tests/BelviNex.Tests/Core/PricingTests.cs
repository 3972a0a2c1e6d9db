/*
 * Tests of integer-cent VAT splitting, price rounding modes, Italian money formatting and parsing,
 * and the markup engine that picks the most specific active rule and suggests or analyzes prices.
 * VAT and markup results are rounded to whole cents with halves away from zero, and derived parts
 * are then computed as remainders so the totals add up exactly.
 */
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;

namespace BelviNex.Tests.Core;

public class VatAndMoneyTests
{
    /// <summary>
    /// The net is gross / (1 + rate/100), rounded half away from zero, and the VAT is whatever
    /// remains. So 1000 at 22% gives 819.67 → 820 net and 180 VAT, and a negative gross keeps its
    /// sign.
    /// </summary>
    [Theory]
    [InlineData(1000, 22, 820, 180)]    // documented: 819.67 -> 820, VAT is the remainder
    [InlineData(1100, 10, 1000, 100)]
    [InlineData(3, 100, 2, 1)]          // 1.5 -> 2: half-cent away from zero
    [InlineData(-1220, 22, -1000, -220)] // returns: sign preserved
    [InlineData(1000, 0, 1000, 0)]
    [InlineData(1000, -5, 1000, 0)]     // negative rate treated as exempt
    public void SplitGross_NetPlusVatIsGross(long gross, double rate, long net, long vat)
        => Assert.Equal((net, vat), VatMath.SplitGross(gross, rate));

    /// <summary>
    /// Gross and VAT from net are rounded separately: 819 × 1.22 = 999.18 → 999 and 819 × 0.22 =
    /// 180.18 → 180.
    /// </summary>
    [Theory]
    [InlineData(1000, 22, 1220, 220)]
    [InlineData(819, 22, 999, 180)]     // 999.18 -> 999, 180.18 -> 180
    [InlineData(1000, 0, 1000, 0)]
    public void FromNet(long net, double rate, long gross, long vat)
        => Assert.Equal((gross, vat), (VatMath.GrossFromNet(net, rate), VatMath.VatFromNet(net, rate)));

    /// <summary>
    /// Psychological mode rounds up to the step and subtracts 10 cents, so 1234 becomes 1300 and
    /// then 1290. A zero price stays 0 rather than −10.
    /// </summary>
    [Theory]
    [InlineData(1234, 100, "nearest", 1200)]
    [InlineData(1250, 100, "nearest", 1300)]   // midpoint away from zero
    [InlineData(1250, 100, "boh", 1300)]       // unknown mode falls back to nearest
    [InlineData(1201, 100, "up", 1300)]
    [InlineData(1200, 100, "up", 1200)]
    [InlineData(1299, 100, "down", 1200)]
    [InlineData(1234, 100, "psychological", 1290)] // up, minus 10 cents
    [InlineData(0, 100, "psychological", 0)]       // never negative
    [InlineData(1234, 0, "up", 1234)]              // no step: unchanged
    public void PriceRounding_Modes(long cents, long step, string mode, long expected)
        => Assert.Equal(expected, PriceRounding.Apply(cents, step, mode));

    /// <summary>
    /// Thousands use a dot, decimals a comma, and the euro sign follows the amount.
    /// </summary>
    [Theory]
    [InlineData(123456, "1.234,56 €")]
    [InlineData(-150, "-1,50 €")]
    public void Format_Italian(long cents, string expected) => Assert.Equal(expected, Money.Format(cents));

    [Theory]
    [InlineData("0.005", 1)]           // documented: half-cents round away from zero
    [InlineData("-0.005", -1)]
    [InlineData("12.344", 1234)]
    public void FromDecimal_HalfCentAwayFromZero(string euros, long cents)
        => Assert.Equal(cents, Money.FromDecimal(decimal.Parse(euros, System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// A leading € and spaces are tolerated, and the rules for choosing the decimal separator are
    /// shown per case.
    /// </summary>
    [Theory]
    [InlineData("12,50", 1250)]
    [InlineData("12.5", 1250)]
    [InlineData("€ 1.234,56", 123456)]
    [InlineData("1.234,5", 123450)]    // both separators: last one is decimal
    [InlineData("1,234.5", 123450)]
    [InlineData("1.234", 123400)]      // dot + 3 digits = thousands
    [InlineData("1,234", 123)]         // comma + 3 digits = decimals
    [InlineData("-5", -500)]
    public void TryParseCents_Accepts(string text, long cents)
    {
        Assert.True(Money.TryParseCents(text, out var parsed), text);
        Assert.Equal(cents, parsed);
    }

    /// <summary>
    /// Null, blank, a doubled minus and trailing letters are all rejected.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("--5")]
    [InlineData("12a")]
    public void TryParseCents_Rejects(string? text) => Assert.False(Money.TryParseCents(text, out _));
}

public class PriceCalculatorTests
{
    /// <summary>
    /// By default a rule is an active 10% markup with priority 0 and no rounding step; its name is
    /// scope + id, and the selection tests compare against it.
    /// </summary>
    private static MarkupRule Rule(long id, string scope, string? value = null, int priority = 0, bool active = true,
        string kind = "percentuale", double v = 10, long step = 0, string mode = "nearest")
        => new() { Id = id, Name = $"{scope}{id}", Scope = scope, ScopeValue = value, Priority = priority, Active = active,
                   Kind = kind, Value = v, RoundingStepCents = step, RoundingMode = mode };

    /// <summary>
    /// There is one rule per known scope: rule 6 is the only rule for product 43 but is inactive,
    /// and rule 7 has an unknown scope despite top priority.
    /// </summary>
    private static readonly MarkupRule[] Rules =
    [
        Rule(1, "globale"), Rule(2, "categoria", "Smartphone"), Rule(3, "marca", "Apple"),
        Rule(4, "fornitore", "7"), Rule(5, "prodotto", "42"), Rule(6, "prodotto", "43", active: false),
        Rule(7, "sconosciuto", null, priority: 99),
    ];

    /// <summary>
    /// The rows fix the order product &gt; supplier &gt; brand &gt; category &gt; global. Product
    /// 43 falls through to supplier 4, not brand, because its rule is inactive, and supplier and
    /// product ids match the rule's value as text.
    /// </summary>
    [Theory]
    [InlineData(42L, "smartphone", "apple", 7L, "prodotto5")]
    [InlineData(43L, "smartphone", "apple", 7L, "fornitore4")]   // inactive product rule ignored
    [InlineData(null, "SMARTPHONE", "APPLE", null, "marca3")]    // brand/category ignore case
    [InlineData(null, "Smartphone", null, 8L, "categoria2")]     // other supplier does not match
    [InlineData(null, null, null, null, "globale1")]             // unknown scope never matches
    public void SelectRule_MostSpecificScopeWins(long? product, string? category, string? brand, long? supplier, string expected)
        => Assert.Equal(expected, PriceCalculator.SelectRule(Rules, new(product, category, brand, supplier))?.Name);

    /// <summary>
    /// Within one scope a higher priority wins, a tie goes to the lower id, and a single inactive
    /// rule gives null.
    /// </summary>
    [Fact]
    public void SelectRule_SameScope_HigherPriorityThenLowestId()
    {
        var ctx = new PricingContext(null, null, null, null);
        Assert.Equal(9, PriceCalculator.SelectRule([Rule(9, "globale", priority: 1), Rule(3, "globale")], ctx)!.Id);
        Assert.Equal(3, PriceCalculator.SelectRule([Rule(8, "globale"), Rule(3, "globale")], ctx)!.Id);
        Assert.Null(PriceCalculator.SelectRule([Rule(1, "globale", active: false)], ctx));
    }

    /// <summary>
    /// The markup applies to the cost of 1000 and VAT to the result. 25% and a fixed 2.5 € (250
    /// cents) both give a net of 1250 and 1525 gross, and the margin is 250·100/1250 = 20.
    /// </summary>
    [Theory]
    [InlineData("percentuale", 25, 22, 1250, 1525, 20.0)] // margin on net: 250*100/1250
    [InlineData("fisso", 2.5, 22, 1250, 1525, 20.0)]
    [InlineData("fisso", 0.125, 0, 1013, 1013, 1.28)]     // 12.5 cents -> 13, away from zero; 13*100/1013 = 1.283
    public void Suggest_AppliesMarkupThenVat(string kind, double value, double vat, long net, long gross, double margin)
    {
        var s = PriceCalculator.Suggest(1000, vat, [Rule(1, "globale", kind: kind, v: value)], new(null, null, null, null));
        Assert.Equal((net, gross, gross - net, net - 1000, margin), (s.NetCents, s.GrossCents, s.VatCents, s.MarkupCents, s.MarginPercent));
    }

    [Fact]
    public void Suggest_RoundedGrossIsFinal_NetDerivedBack()
    {
        // 1525 -> psychological step 100 -> 1590; net 1590/1.22 = 1303.28 -> 1303; margin 303*100/1303 = 23.25
        var s = PriceCalculator.Suggest(1000, 22, [Rule(1, "globale", v: 25, step: 100, mode: "psychological")], new(null, null, null, null));
        Assert.Equal((1590L, 1303L, 287L, 303L, 23.25), (s.GrossCents, s.NetCents, s.VatCents, s.MarkupCents, s.MarginPercent));
    }

    /// <summary>
    /// With no rule the net equals the cost and the margin is zero, while a negative cost throws.
    /// </summary>
    [Fact]
    public void Suggest_NoRule_CostPlusVat_NegativeCostRejected()
    {
        var s = PriceCalculator.Suggest(1000, 22, [], new(null, null, null, null));
        Assert.Equal((1000L, 1220L, 0L, 0.0), (s.NetCents, s.GrossCents, s.MarkupCents, s.MarginPercent));
        Assert.Null(s.AppliedRule);
        Assert.Throws<ValidationException>(() => PriceCalculator.Suggest(-1, 22, [], new(null, null, null, null)));
    }

    [Fact]
    public void Analyze_KeepsGross_BelowCostGivesNegativeMargin()
    {
        // 1100/1.22 = 901.64 -> 902; markup -98; -98*100/902 = -10.86
        var s = PriceCalculator.Analyze(1000, 1100, 22);
        Assert.Equal((1100L, 902L, 198L, -98L, -10.86), (s.GrossCents, s.NetCents, s.VatCents, s.MarkupCents, s.MarginPercent));
    }
}
