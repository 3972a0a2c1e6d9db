/*
 * Covers Principal.Resolve, which turns a role code plus an optional JSON of extra grants and
 * denies into a set of permissions, and PasswordHasher, which hashes and verifies PINs and judges
 * whether a PIN is acceptable. The extras tests compare whole sets against the bare role set as
 * the baseline, and the hashing tests use a low iteration count.
 */
using BelviNex.Core.Security;

namespace BelviNex.Tests.Core;

public class PrincipalResolveTests
{
    /// <summary>
    /// Rows give role, permission and whether the resolved set holds it: operatore may discount but
    /// not see repair secrets or the admin area, while tecnico sees secrets but may not discount.
    /// </summary>
    [Theory]
    [InlineData("operatore", Permission.SalesDiscount, true)]
    [InlineData("operatore", Permission.RepairsSecretsView, false)]
    [InlineData("operatore", Permission.AdminArea, false)]
    [InlineData("tecnico", Permission.RepairsSecretsView, true)]
    [InlineData("tecnico", Permission.SalesDiscount, false)]
    [InlineData("Operatore", Permission.SalesCreate, false)] // roles are exact codes; unknown role has nothing
    public void RoleSets(string role, Permission permission, bool expected)
        => Assert.Equal(expected, Principal.Resolve(role, null).Contains(permission));

    [Fact]
    public void Administrator_HasEverything_ButHisDenies()
        => Assert.True(Principal.Resolve("amministratore", """{"grant":["MobileAlertsReceive"],"deny":["MobileAlertsReceive"]}""")
            .SetEquals(Enum.GetValues<Permission>().Where(p => p != Permission.MobileAlertsReceive)));

    [Fact]
    public void Extras_GrantAdd_DenyRemove_DenyWins()
    {
        var role = Principal.Resolve("operatore", null);
        // AdminArea is both granted and denied and stays out, SalesDiscount is taken away, and
        // OperatorsManage is denied without being added, so the expected set is the role set plus
        // PricesEdit minus SalesDiscount.
        var result = Principal.Resolve("operatore",
            """{"grant":["PricesEdit","AdminArea"],"deny":["SalesDiscount","AdminArea","OperatorsManage"]}""");

        var expected = new HashSet<Permission>(role) { Permission.PricesEdit };
        expected.Remove(Permission.SalesDiscount);
        Assert.True(result.SetEquals(expected));
    }

    [Theory]
    [InlineData("""{"grant":["NoSuchRight"],"deny":["AlsoMissing"]}""")]
    [InlineData("""{"grant":["pricesedit"]}""")] // names are exact
    [InlineData("""{"grant":["31"]}""")]          // not a name (31 is OperatorsManage's ordinal)
    [InlineData("   ")]
    public void UnknownNames_AreIgnored(string json)
        => Assert.True(Principal.Resolve("tecnico", json).SetEquals(Principal.Resolve("tecnico", null)));
}

public class PasswordHasherTests
{
    [Fact]
    public void Hash_VerifiesOnlyTheSamePin_AndIsSalted()
    {
        // A low iteration count keeps the test fast; the count is written into the stored value
        // right after the scheme name.
        var stored = PasswordHasher.Hash("2580", iterations: 1000);
        Assert.StartsWith("pbkdf2-sha256$1000$", stored);
        Assert.True(PasswordHasher.Verify("2580", stored));
        Assert.False(PasswordHasher.Verify("2581", stored));
        // Hashing the same PIN twice gives different text, which shows a fresh salt on each call.
        Assert.NotEqual(stored, PasswordHasher.Hash("2580", iterations: 1000));
    }

    /// <summary>
    /// The stored value is split on $ into scheme, iterations, base64 salt and hash; each row
    /// breaks one part, and Verify must return false rather than throw.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("md5$1000$AAAAAAAAAAAAAAAAAAAAAA==$AAAA")]
    [InlineData("pbkdf2-sha256$0$AAAAAAAAAAAAAAAAAAAAAA==$AAAA")]
    [InlineData("pbkdf2-sha256$x$AAAAAAAAAAAAAAAAAAAAAA==$AAAA")]
    [InlineData("pbkdf2-sha256$1000$not-base64!$AAAA")]
    [InlineData("pbkdf2-sha256$1$AAAAAAAAAAAAAAAAAAAAAA==$")] // no hash part: must not accept any PIN
    public void Verify_RejectsMalformedStoredValue(string? stored) => Assert.False(PasswordHasher.Verify("2580", stored));

    /// <summary>
    /// Accepted PINs are digits only, 4 to 12 long, not one repeated digit and not a straight run
    /// up or down; 9012 passes because 9 to 0 does not count as a step.
    /// </summary>
    [Theory]
    [InlineData("2580", true)]
    [InlineData("9012", true)]          // no wrap-around run
    [InlineData("123456789012", true)]  // 12 digits, not a plain run
    [InlineData("258", false)]          // too short
    [InlineData("2580258025802", false)] // 13 digits
    [InlineData("25a0", false)]
    [InlineData("7777", false)]         // all same digit
    [InlineData("3456", false)]         // ascending run
    [InlineData("9876", false)]         // descending run
    [InlineData(null, false)]
    public void IsAcceptablePin(string? pin, bool expected) => Assert.Equal(expected, PasswordHasher.IsAcceptablePin(pin));
}
