/*
 * Unit tests for EAN-13 check digits, validation, internal codes built from a three-digit prefix
 * and a nine-digit sequence, bar modules, and the numbering scopes of sales and repairs with their
 * display form.
 */
using BelviNex.Core.Logic;

namespace BelviNex.Tests.Core;

public class Ean13Tests
{
    /// <summary>
    /// The twelve digits are weighted 1,3,1,3… from the left, and the check digit is (10 − sum mod
    /// 10) mod 10. For "200000000042": 2·1 + 4·1 + 2·3 = 12, which gives 8.
    /// </summary>
    [Theory]
    [InlineData("400638133393", 1)]  // real EAN 4006381333931: weighted sum 89 -> 1
    [InlineData("100000000003", 0)]  // sum 10 -> 0, not 10
    [InlineData("200000000042", 8)]  // sum 12 -> 8
    public void CheckDigit_Weights1And3FromLeft(string twelve, int expected) => Assert.Equal(expected, Ean13.CheckDigit(twelve));

    /// <summary>
    /// Eleven digits and a non-digit both throw rather than return a value.
    /// </summary>
    [Theory]
    [InlineData("40063813339")]
    [InlineData("40063813339A")]
    public void CheckDigit_RequiresTwelveDigits(string bad) => Assert.Throws<ValidationException>(() => Ean13.CheckDigit(bad));

    /// <summary>
    /// IsValid never throws. A wrong check digit, twelve digits or a letter all give false.
    /// </summary>
    [Theory]
    [InlineData("4006381333931", true)]
    [InlineData("4006381333932", false)] // wrong check digit
    [InlineData("400638133393", false)]  // 12 digits
    [InlineData("40063813339a1", false)]
    public void IsValid(string code, bool expected) => Assert.Equal(expected, Ean13.IsValid(code));

    [Fact]
    public void Make_PadsSequenceToNineDigits_AndParsesBackOnlyWithSamePrefix()
    {
        // The prefix is followed by the sequence zero-padded to nine digits and then the check
        // digit, so 42 gives "200" + "000000042" + "8".
        Assert.Equal("2000000000428", Ean13.Make(Ean13.ProductPrefix, 42));
        var repair = Ean13.Make(Ean13.RepairPrefix, 123_456_789);
        Assert.Equal("2101234567890", repair); // weighted sum 100 -> 0
        Assert.True(Ean13.TryParseInternal(repair, Ean13.RepairPrefix, out var seq));
        Assert.Equal(123_456_789, seq);
        // Parsing against a different prefix fails, and so does a code whose check digit is wrong.
        Assert.False(Ean13.TryParseInternal(repair, Ean13.DocumentPrefix, out _));
        Assert.False(Ean13.TryParseInternal("2101234567891", Ean13.RepairPrefix, out _));
    }

    /// <summary>
    /// The prefix must be exactly three digits, and the sequence must lie in 0..999,999,999.
    /// </summary>
    [Theory]
    [InlineData("20", 1)]
    [InlineData("2a0", 1)]
    [InlineData("200", -1)]
    [InlineData("200", 1_000_000_000)]
    public void Make_RejectsBadPrefixOrSequence(string prefix, long sequence)
        => Assert.Throws<ValidationException>(() => Ean13.Make(prefix, sequence));

    [Fact]
    public void Modules_FollowEanTables()
    {
        // 4 -> parity LGLLGG; left 0(L) 0(G) 6(L) 3(L) 8(G) 1(G); right R codes 3 3 3 9 3 1.
        const string expected = "101" + "0001101" + "0100111" + "0101111" + "0111101" + "0001001" + "0110011"
            + "01010" + "1000010" + "1000010" + "1000010" + "1110100" + "1000010" + "1100110" + "101";
        // The 95 modules are: start 101, six 7-module left digits, center 01010, six right digits,
        // end 101. The first digit has no bars of its own and only sets the parity pattern.
        Assert.Equal(expected, string.Concat(Ean13.Modules("4006381333931").Select(b => b ? '1' : '0')));
    }
}

public class NumberingTests
{
    /// <summary>
    /// Each type gets its code, site and year. Internal registrations add INC, and an unknown type
    /// falls back to the counter-sale scope.
    /// </summary>
    [Theory]
    [InlineData("ricevuta", "RC-S01-2025")]
    [InlineData("scontrino_fiscale", "SF-S01-2025")]
    [InlineData("fattura", "FT-S01-2025")]
    [InlineData("registrazione_interna", "RI-INC-S01-2025")]
    [InlineData("vendita_banco", "VB-S01-2025")]
    [InlineData("sconosciuto", "VB-S01-2025")]
    public void SaleScope_PerTypeSiteYear(string type, string expected) => Assert.Equal(expected, Numbering.SaleScope(type, "S01", 2025));

    [Fact]
    public void Display_PrefixNumberYear()
    {
        // Display keeps the scope's leading code and appends number/year, so "FT-S01-2025" with 12
        // gives "FT 12/2025".
        Assert.Equal("FT 12/2025", Numbering.Display(Numbering.SaleScope("fattura", "S01", 2025), 12));
        Assert.Equal("RI 7/2024", Numbering.Display(Numbering.RepairScope("S01", 2024), 7));
    }

}
