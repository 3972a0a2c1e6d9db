/*
 * Checks SaleCalculator.Compute, which takes sale lines, a header discount in cents and the
 * payments, and returns per-line allocations, totals, a VAT breakdown and the change due, or
 * throws ValidationException. Inputs are built through the Line and Pay helpers, and the expected
 * values trace the cent rounding by hand: how the header discount is shared across lines, how
 * gross amounts split into net and VAT per rate, and which payment mixes are accepted.
 */
using BelviNex.Core.Logic;

namespace BelviNex.Tests.Core;

public class SaleCalculatorTests
{
    /// <summary>
    /// Builds one line from a unit price in cents; the rate goes in both as text, formatted with
    /// the invariant culture so a fractional rate keeps a dot, and as a number. The first argument
    /// is null in every line built here.
    /// </summary>
    private static SaleLineInput Line(long unit, double qty = 1, long discount = 0, double rate = 22, string kind = "prodotto", string desc = "x")
        => new(null, desc, kind, qty, unit, discount, rate.ToString(System.Globalization.CultureInfo.InvariantCulture), rate);

    /// <summary>
    /// Parses a spec such as "carta:600,contanti:500" into payments in cents. The empty-string
    /// check is needed because splitting an empty string still yields one empty part, whose missing
    /// amount would throw.
    /// </summary>
    private static List<PaymentInput> Pay(string spec) => spec.Length == 0 ? [] :
        spec.Split(',').Select(p => p.Split(':')).Select(p => new PaymentInput(p[0], long.Parse(p[1]))).ToList();

    [Fact]
    public void HeaderDiscount_IsSpreadProportionally_LastLineTakesRemainder_VatPerLine()
    {
        // 100 over three lines of 300: 33.33 -> 33, 33, remainder 34 (documented example).
        var t = SaleCalculator.Compute([Line(300), Line(300), Line(300)], 100, []);

        Assert.Equal([33L, 33L, 34L], t.Lines.Select(l => l.AllocatedDiscountCents));
        // Each line is 300, so the subtotal is 900 and the total 900 - 100 = 800.
        Assert.Equal((900L, 800L), (t.SubtotalCents, t.TotalCents));
        // 267/1.22 = 218.85 -> 219 (VAT 48); 266/1.22 = 218.03 -> 218 (VAT 48).
        var vat = Assert.Single(t.VatBreakdown);
        // Nets 219 + 219 + 218 = 656 and VAT 48 + 48 + 48 = 144 add back to the gross 800 of the
        // single 22% group.
        Assert.Equal((656L, 144L, 800L), (vat.NetCents, vat.VatCents, vat.GrossCents));
    }

    [Fact]
    public void HeaderDiscount_SkipsZeroAmountLines()
    {
        // Third line is fully discounted: 600 gets 90*600/900 = 60, 300 is the last positive line and takes 30.
        var t = SaleCalculator.Compute([Line(600), Line(300), Line(200, discount: 200)], 90, []);
        Assert.Equal([60L, 30L, 0L], t.Lines.Select(l => l.AllocatedDiscountCents));
    }

    [Fact]
    public void VatBreakdown_GroupsByRate_HighestRateFirst()
    {
        // Input order is 0%, 22%, 10%, yet the breakdown comes out 22%, 10%, 0%. Gross 1220 at 22%
        // splits into 1000 net and 220 VAT, 1100 at 10% into 1000 and 100, and the 0% line stays
        // 500 with no VAT.
        var t = SaleCalculator.Compute([Line(500, rate: 0), Line(1220), Line(1100, rate: 10)], 0, []);
        Assert.Equal(
            [(22d, 1000L, 220L, 1220L), (10d, 1000L, 100L, 1100L), (0d, 500L, 0L, 500L)],
            t.VatBreakdown.Select(b => (b.Rate, b.NetCents, b.VatCents, b.GrossCents)));
    }

    [Fact]
    public void DecimalQuantity_LineAmountRoundsHalfCentAwayFromZero()
        // 1999 * 0.5 = 999.5 -> 1000
        => Assert.Equal(1000, SaleCalculator.Compute([Line(1999, qty: 0.5)], 0, []).TotalCents);

    [Theory]
    [InlineData("", 0, 0)]                          // no payments: computed before payment, no change
    [InlineData("contanti:1000", 1000, 0)]
    [InlineData("carta:600,contanti:500", 1100, 100)] // documented example: change fits in the cash
    [InlineData("bancomat:1000", 1000, 0)]
    public void Payments_Accepted(string payments, long paid, long change)
    {
        // The sale total is 1000 with no discounts, so change is paid minus 1000; with card 600
        // and cash 500 the change of 100 does not exceed the cash part.
        var t = SaleCalculator.Compute([Line(1000)], 0, Pay(payments));
        Assert.Equal((paid, change), (t.PaidCents, t.ChangeDueCents));
    }

    /// <summary>
    /// Against a 1000 total, change may come only out of cash, so an overpayment with no cash
    /// fails, as do underpaying, a zero amount and an unrecognised method name.
    /// </summary>
    [Theory]
    [InlineData("carta:1100")]                 // electronic payments above total: no change from card
    [InlineData("carta:900,buono:200")]        // non-cash together above total
    [InlineData("contanti:900")]               // insufficient
    [InlineData("carta:600,contanti:300")]     // insufficient
    [InlineData("contanti:1000,carta:0")]      // zero amount
    [InlineData("bitcoin:1000")]               // unknown method
    public void Payments_Rejected(string payments)
        => Assert.Throws<ValidationException>(() => SaleCalculator.Compute([Line(1000)], 0, Pay(payments)));

    /// <summary>
    /// Each row breaks one rule while the rest stay valid, with columns qty, unit price, line
    /// discount, kind, header discount; 1001 is one cent above both the 1000 line amount and the
    /// 1000 subtotal.
    /// </summary>
    [Theory]
    [InlineData(1, 1000, 1001, "prodotto", 0)]  // line discount above line amount
    [InlineData(1, 1000, 0, "prodotto", 1001)]  // header discount above subtotal
    [InlineData(0, 1000, 0, "prodotto", 0)]     // quantity must be positive
    [InlineData(1, -1, 0, "prodotto", 0)]       // negative price
    [InlineData(1, 1000, 0, "omaggio", 0)]      // unknown kind
    [InlineData(1, 1000, 0, "prodotto", -1)]    // negative header discount
    public void InvalidSale_Throws(double qty, long unit, long discount, string kind, long header)
        => Assert.Throws<ValidationException>(() => SaleCalculator.Compute([Line(unit, qty, discount, kind: kind)], header, []));

    [Fact]
    public void LineErrors_AreCollectedTogether()
    {
        // One line has a blank description and the other an unknown kind; both errors appear in
        // Errors, so validation carries on past the first bad line.
        var ex = Assert.Throws<ValidationException>(() =>
            SaleCalculator.Compute([Line(100, desc: " "), Line(100, kind: "omaggio")], 0, []));
        Assert.Equal(2, ex.Errors.Count);
        // A sale with no lines is rejected too.
        Assert.Throws<ValidationException>(() => SaleCalculator.Compute([], 0, []));
    }
}
