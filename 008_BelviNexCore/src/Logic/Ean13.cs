/*
 * Ean13 builds and checks 13-digit codes whose last digit is a weighted mod-10 check digit. Make
 * joins a three-digit prefix with a zero-padded nine-digit sequence, TryParseInternal reads that
 * sequence back, and Modules expands a valid code into 95 bar modules for drawing. BarcodeInput
 * cleans scanner text, splits chained labels into candidate codes, and treats a 15-digit value
 * that passes the Luhn sum as an IMEI.
 */
using System.Text;
using System.Globalization;

namespace BelviNex.Core.Logic;

/// <summary>
/// EAN‑13 con cifra di controllo e prefissi interni per prodotto,
/// riparazione e documento.
/// </summary>
public static class Ean13
{
    public const string ProductPrefix = "200";
    public const string RepairPrefix = "210";
    public const string DocumentPrefix = "220";

    public static int CheckDigit(string twelveDigits)
    {
        if (twelveDigits.Length != 12 || !twelveDigits.All(char.IsAsciiDigit))
            throw new ValidationException("Il codice EAN deve avere 12 cifre prima della cifra di controllo.");
        var sum = 0;
        // Digits at even indexes weigh 1 and those at odd indexes weigh 3; for 200000000001 the
        // sum is 2 + 1·3 = 5.
        for (var i = 0; i < 12; i++) sum += (twelveDigits[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // The outer modulo turns a sum ending in 0 into check digit 0 rather than 10; a sum of 5
        // gives 5, so Make("200", 1) returns 2000000000015.
        return (10 - sum % 10) % 10;
    }

    public static bool IsValid(string code)
        => code is { Length: 13 } && code.All(char.IsAsciiDigit)
           && CheckDigit(code[..12]) == code[12] - '0';

    public static string Make(string prefix, long sequence)
    {
        if (prefix.Length != 3 || !prefix.All(char.IsAsciiDigit))
            throw new ValidationException("Prefisso barcode non valido.");
        if (sequence is < 0 or > 999_999_999)
            throw new ValidationException("Progressivo barcode fuori intervallo.");
        var twelve = prefix + sequence.ToString("D9", CultureInfo.InvariantCulture);
        return twelve + CheckDigit(twelve);
    }

    public static bool TryParseInternal(string code, string prefix, out long sequence)
    {
        sequence = 0;
        // Length, digits and check digit are all verified before the prefix, so a misread scan
        // never yields a sequence.
        if (!IsValid(code) || !code.StartsWith(prefix, StringComparison.Ordinal)) return false;
        return long.TryParse(code.AsSpan(3, 9), out sequence);
    }

    // ── Module pattern (for rendering): 95 modules, 1 = dark bar ─────────
    private static readonly string[] LCodes =
    {
        "0001101", "0011001", "0010011", "0111101", "0100011",
        "0110001", "0101111", "0111011", "0110111", "0001011"
    };

    private static readonly string[] Parity =
    {
        "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG",
        "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"
    };

    public static bool[] Modules(string code)
    {
        if (!IsValid(code)) throw new ValidationException("EAN-13 non valido.");
        // The first digit is never drawn as bars; it only chooses which of the six left-hand
        // digits use the L pattern and which use the G pattern.
        var pattern = Parity[code[0] - '0'];
        var sb = new StringBuilder(95);
        sb.Append("101");
        for (var i = 1; i <= 6; i++)
        {
            var digit = code[i] - '0';
            // A G pattern is the L pattern inverted and then reversed, while right-hand digits
            // below use the inverted L pattern without reversal.
            if (pattern[i - 1] == 'L') sb.Append(LCodes[digit]);
            else sb.Append(new string(Complement(LCodes[digit]).Reverse().ToArray()));
        }
        // Guards of 101 at each end and 01010 in the middle, plus twelve 7-module digits, give 3 +
        // 42 + 5 + 42 + 3 = 95 modules.
        sb.Append("01010");
        for (var i = 7; i <= 12; i++) sb.Append(Complement(LCodes[code[i] - '0']));
        sb.Append("101");
        return sb.ToString().Select(c => c == '1').ToArray();
    }

    private static string Complement(string pattern)
        => new(pattern.Select(c => c == '1' ? '0' : '1').ToArray());
}

/// <summary>Input dello scanner: normalizzazione e riconoscimento IMEI (15 cifre + Luhn).</summary>
public static class BarcodeInput
{
    /// <summary>
    /// CR and LF are removed anywhere in the text, not only at the ends.
    /// </summary>
    public static string Normalize(string raw) => raw.Trim().Replace("\r", "").Replace("\n", "");

    /// <summary>
    /// Candidate codes of one scan, in the order they are tried: the whole code first, then each
    /// part of a chained label (parts separated by spaces, tabs, ';', ',' or '|'), without repeats.
    /// </summary>
    public static string[] InverterCodeBits(string code)
        => new[] { code }.Concat(code.Split([' ', '\t', ';', ',', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct().ToArray();

    public static bool LooksLikeImei(string value)
        => value.Length == 15 && value.All(char.IsAsciiDigit) && LuhnValid(value);

    public static bool LuhnValid(string digits)
    {
        var sum = 0;
        var alt = false;
        // Starting from the rightmost digit, every second digit is doubled and 9 is subtracted
        // when the result exceeds 9; for 18 the 1 doubles to 2 and 2 + 8 = 10 passes.
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            var d = digits[i] - '0';
            if (alt)
            {
                d *= 2;
                if (d > 9) d -= 9;
            }
            sum += d;
            alt = !alt;
        }
        return sum % 10 == 0;
    }
}
