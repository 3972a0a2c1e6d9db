namespace BelviNex.Core.Logic;

/// <summary>
/// IVA: scorporo dal lordo con aliquota per riga, mai globale.
/// Aliquota 0 (o negativa): tutto il lordo è netto, IVA zero.
/// </summary>
public static class VatMath
{
    /// <summary>Returns <c>(Net, Vat)</c> in cents for a gross figure at the given rate.</summary>
    public static (long Net, long Vat) SplitGross(long grossCents, double ratePercent)
    {
        // The VAT part is the remainder, so Net + Vat always equals the gross. Example: 1000 cents
        // at 22% gives net 820 (819.67 rounded) and VAT 180.
        if (ratePercent <= 0) return (grossCents, 0);
        var net = Money.RoundCents(grossCents / (1m + (decimal)ratePercent / 100m));
        return (net, grossCents - net);
    }

    /// <summary>Gross figure for a net figure at the given rate.</summary>
    public static long GrossFromNet(long netCents, double ratePercent)
        => ratePercent <= 0 ? netCents : Money.RoundCents(netCents * (1m + (decimal)ratePercent / 100m));

    public static long NetFromGross(long grossCents, double ratePercent) => SplitGross(grossCents, ratePercent).Net;

    public static long VatFromNet(long netCents, double ratePercent)
        => ratePercent <= 0 ? 0 : Money.RoundCents(netCents * (decimal)ratePercent / 100m);
}
