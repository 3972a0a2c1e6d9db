/*
 * Computes a sale's totals in integer cents from its lines, a header discount and the payments.
 * Validator gathers the line checks, and ThrowIfInvalid throws them together before any
 * arithmetic. Later checks throw a ValidationException at once. Line amounts form the subtotal,
 * and the header discount is spread over the lines. VatMath.SplitGross splits what remains of each
 * line into net and VAT, and the lines are grouped into a VAT breakdown before payments are
 * checked and change is derived.
 */
using BelviNex.Core.Domain;

namespace BelviNex.Core.Logic;

/// <summary>
/// Calcolo di una vendita completa, indipendente dalla piattaforma e dal
/// database.
/// </summary>
public static class SaleCalculator
{
    public static SaleTotals Compute(
        IReadOnlyList<SaleLineInput> lines,
        long headerDiscountCents,
        IReadOnlyList<PaymentInput> payments)
    {
        var validation = new Validator();
        validation.Must(lines.Count > 0, "La vendita non contiene righe.");
        validation.NonNegative(headerDiscountCents, "Sconto");

        // Messages number lines from 1, so index 0 is reported as "Riga 1".
        for (int number = 0; number < lines.Count; number++)
        {
            SaleLineInput line = lines[number];
            string prefix = $"Riga {number + 1}";
            validation.Require(line.Description, prefix + ": descrizione", 500);
            validation.Positive(line.Quantity, prefix + ": quantità");
            validation.NonNegative(line.UnitPriceCents, prefix + ": prezzo");
            validation.NonNegative(line.DiscountCents, prefix + ": sconto");
            validation.OneOf(line.Kind, SaleLineKinds.All, prefix + ": tipo");
            // This bound keeps every line amount computed below at zero or above.
            validation.Must(
                line.DiscountCents <= Money.MultiplyQuantity(line.UnitPriceCents, line.Quantity),
                prefix + ": lo sconto supera l'importo della riga.");
        }

        validation.ThrowIfInvalid();

        // A line amount is price times quantity less the line discount, e.g. a gross of 3000 cents
        // less a 500 discount gives 2500.
        long[] lineAmounts = lines
            .Select(line => Money.MultiplyQuantity(line.UnitPriceCents, line.Quantity) - line.DiscountCents)
            .ToArray();
        long subtotalCents = lineAmounts.Sum();

        // Checked once the subtotal exists, so the total can never go below zero.
        if (headerDiscountCents > subtotalCents)
        {
            throw new ValidationException("Lo sconto supera il totale della vendita.");
        }

        long totalCents = subtotalCents - headerDiscountCents;

        long[] headerShares = new long[lines.Count];
        // Shares are proportional to line amounts and rounded by Money.RoundCents. The last line
        // with a positive amount takes the remainder, so the shares add up exactly to the header
        // discount. Example: a discount of 100 over amounts 1000 and 2000 gives the first line the
        // rounded 33.33 and the second 100 minus that.
        if (headerDiscountCents > 0 && subtotalCents > 0)
        {
            long allocated = 0;
            int lastNonZero = Array.FindLastIndex(lineAmounts, amount => amount > 0);
            for (int index = 0; index < lines.Count; index++)
            {
                // Zero-amount lines keep a share of 0.
                if (lineAmounts[index] <= 0)
                {
                    continue;
                }

                if (index == lastNonZero)
                {
                    headerShares[index] = headerDiscountCents - allocated;
                    break;
                }

                headerShares[index] = Money.RoundCents(
                    (decimal)headerDiscountCents * lineAmounts[index] / subtotalCents);
                allocated += headerShares[index];
            }
        }

        var totals = new List<SaleLineTotals>(lines.Count);
        // VAT is split from the line amount less its header share, so the header discount reduces
        // both net and VAT.
        for (int index = 0; index < lines.Count; index++)
        {
            (long net, long vat) = VatMath.SplitGross(lineAmounts[index] - headerShares[index], lines[index].VatRate);
            totals.Add(new SaleLineTotals(lines[index], lineAmounts[index], headerShares[index], net, vat));
        }

        // Lines are grouped by VAT code and rate together, with a null code counted as empty, and
        // groups are listed from the highest rate down.
        var breakdown = totals
            .GroupBy(line => (Code: line.Input.VatCode ?? "", Rate: line.Input.VatRate))
            .Select(group => new VatBreakdownLine(
                group.Key.Code,
                group.Key.Rate,
                group.Sum(l => l.NetCents),
                group.Sum(l => l.VatCents),
                group.Sum(l => l.EffectiveTotalCents)))
            .OrderByDescending(line => line.Rate)
            .ToList();

        long paidCents = payments.Sum(p => p.AmountCents);
        long changeDue = 0;
        // With no payments every payment check is skipped, and the result carries 0 paid and 0
        // change.
        if (payments.Count > 0)
        {
            foreach (PaymentInput payment in payments)
            {
                if (payment.AmountCents <= 0)
                {
                    throw new ValidationException("Ogni pagamento deve avere un importo maggiore di zero.");
                }

                if (!PaymentMethods.All.Contains(payment.Method))
                {
                    throw new ValidationException($"Metodo di pagamento non valido: {payment.Method}.");
                }
            }

            long cashCents = payments.Where(p => PaymentMethods.IsCash(p.Method)).Sum(p => p.AmountCents);

            // Non-cash payments may cover at most the total, and change may come only from cash.
            // With a total of 2500, card 2000 plus cash 1000 gives 3000 paid and 500 change, which
            // passes, while card 2600 alone is rejected.
            if (paidCents - cashCents > totalCents)
            {
                throw new ValidationException("I pagamenti elettronici superano il totale della vendita.");
            }

            if (paidCents < totalCents)
            {
                throw new ValidationException("Pagamenti insufficienti: mancano " + Money.Format(totalCents - paidCents) + ".");
            }

            changeDue = paidCents - totalCents;
            if (changeDue > cashCents)
            {
                throw new ValidationException("Il resto supera i contanti ricevuti.");
            }
        }

        return new SaleTotals(totals, subtotalCents, headerDiscountCents, totalCents, breakdown, paidCents, changeDue);
    }
}

/// <summary>Risultato del calcolo di una vendita.</summary>
public sealed record SaleTotals(
    IReadOnlyList<SaleLineTotals> Lines,
    long SubtotalCents,
    long DiscountCents,
    long TotalCents,
    IReadOnlyList<VatBreakdownLine> VatBreakdown,
    long PaidCents,
    long ChangeDueCents);
