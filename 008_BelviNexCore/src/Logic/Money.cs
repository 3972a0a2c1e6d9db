using System.Globalization;

namespace BelviNex.Core.Logic;

/// <summary>
/// Importi: canonici in centesimi (interi). Il prezzo vendita è LORDO IVA.
/// Niente REAL per soldi.
/// </summary>
public static class Money
{
    public static readonly CultureInfo Italian = CultureInfo.GetCultureInfo("it-IT");

    /// <summary>
    /// Uses Italian formatting. Example: 123456 gives "1.234,56 €".
    /// </summary>
    public static string Format(long cents)
        => string.Create(Italian, $"{cents / 100m:N2} €");

    public static string Format(long? cents)
        => cents.HasValue ? Format(cents.Value) : "—";

    public static decimal ToDecimal(long cents) => cents / 100m;

    /// <summary>
    /// Half-cents round away from zero: 0.005 gives 1 and -0.005 gives -1.
    /// </summary>
    public static long FromDecimal(decimal euros) => (long)Math.Round(euros * 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>Parser per importi digitati: accetta virgola o punto decimale, separatori delle migliaia, simbolo € e segno meno.</summary>
    public static bool TryParseCents(string? text, out long cents)
    {
        cents = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Normalizza: rimuove simboli e spazi, gestisce virgola/punto
        var normalized = text.Replace("\u20AC", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal).Trim();
        var sign = 1;
        if (normalized.StartsWith('-'))
        {
            sign = -1;
            normalized = normalized[1..];
        }
        // Se contiene sia ',' che '.', l'ultimo dei due è il separatore decimale
        var lastComma = normalized.LastIndexOf(',');
        var lastDot = normalized.LastIndexOf('.');
        string euros;
        if (lastComma >= 0 && lastDot >= 0)
        {
            // Whichever separator comes last is the decimal one. "1.234,5" gives 123450 cents and
            // "1,234.5" gives the same.
            var dec = lastComma > lastDot ? ',' : '.';
            var group = dec == ',' ? "." : ",";
            euros = normalized.Replace(group, "", StringComparison.Ordinal).Replace(dec, '.');
        }
        else
        {
            euros = normalized.Replace(',', '.');
            // 1.234 (un solo '.' con 3 cifre dopo) = migliaia intere, non decimali
            var parts = euros.Split('.');
            // A single dot followed by three digits counts as thousands, so "1.234" is 123400
            // cents. "1,234" instead becomes 1.234 euros, which rounds to 123 cents.
            if (parts.Length == 2 && parts[1].Length == 3 && parts[0].Length <= 3 && lastDot >= 0 && lastComma < 0)
            {
                euros = parts[0] + parts[1];
            }
        }
        // A second minus sign or any letter makes parsing fail. Extra decimals are rounded, not
        // rejected.
        if (!decimal.TryParse(euros, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)) return false;
        cents = FromDecimal(sign < 0 ? -value : value);
        return true;
    }

    public static long ParseCentsOrThrow(string? text, string fieldName)
        => TryParseCents(text, out var cents) ? cents : throw new ValidationException($"{fieldName}: importo non valido.");

    public static long RoundCents(decimal cents) => (long)Math.Round(cents, 0, MidpointRounding.AwayFromZero);

    /// <summary>Importo di riga per quantità decimale (es. vendita a peso), arrotondato al centesimo.</summary>
    public static long MultiplyQuantity(long unitCents, double quantity)
        => RoundCents(unitCents * (decimal)quantity);
}
