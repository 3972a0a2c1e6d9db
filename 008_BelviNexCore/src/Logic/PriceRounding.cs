namespace BelviNex.Core.Logic;

/// <summary>
/// Arrotondamento del prezzo a un passo in centesimi: al più vicino, per eccesso,
/// per difetto o psicologico (per eccesso meno 10 centesimi).
/// </summary>
public static class PriceRounding
{
    public const string Nearest = "nearest";
    public const string Up = "up";
    public const string Down = "down";
    public const string Psychological = "psychological";

    public static long Apply(long cents, long stepCents, string mode)
    {
        if (stepCents <= 0) return cents;
        // Decimal division keeps the fraction exactly before rounding.
        var ratio = (decimal)cents / stepCents;
        return mode switch
        {
            Up => (long)Math.Ceiling(ratio) * stepCents,
            Down => (long)Math.Floor(ratio) * stepCents,
            Psychological => Math.Max(0, (long)Math.Ceiling(ratio) * stepCents - 10),
            _ => (long)Math.Round(ratio, 0, MidpointRounding.AwayFromZero) * stepCents
        };
    }
}
