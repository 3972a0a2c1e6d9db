/*
 * Builds a semicolon-separated text report from a statistics DTO and a list of sale rows. The
 * sections are: header, totals, trend by period, grouped tables, top products, repairs, carrier
 * practices and the document list, separated by blank lines. Every row goes through the local Line
 * helper, which drops null cells and formats the rest with Cell. Amounts are formatted by Euro and
 * quantities by Qty. Cost and margin columns appear only when data.CostsIncluded is true, and they
 * are removed by passing null so that header and data rows stay aligned.
 */
using System.Globalization;
using System.Text;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Client.ViewModels;

/// <summary>
/// Esportazione CSV dei dati già caricati. Nessuno strumento esterno: un foglio di calcolo
/// legge il file direttamente. Virgola decimale e separatore punto e virgola, come l'Italia.
/// </summary>
public static class StatisticsCsv
{
    public static string Build(StatisticsDto data, IReadOnlyList<StatSaleRowDto> rows)
    {
        var sb = new StringBuilder();
        // Null cells are removed, not written as empty, so an optional column disappears
        // completely. An empty string stays as an empty cell, which is how data rows leave the
        // first column blank under a section title.
        void Line(params object?[] cells) =>
            sb.AppendLine(string.Join(';', cells.Where(c => c is not null).Select(Cell)));
        // Writes a blank line, then a header row whose first cell is the title, then one row per
        // group with an empty first cell. With no groups, only the header is written. SharePercent
        // uses format "0.0", so 12.34 becomes "12,3".
        void Table(string title, IReadOnlyList<StatGroupDto> groups, bool quantity = false)
        {
            sb.AppendLine();
            Line(title, "Voce", "Documenti", quantity ? "Quantità" : null, "Totale",
                "Quota %", data.CostsIncluded ? "Margine" : null);
            foreach (var group in groups)
            {
                Line("", group.Label, group.Count, quantity ? Qty(group.Quantity) : null,
                    Euro(group.TotalCents), group.SharePercent.ToString("0.0", Money.Italian),
                    data.CostsIncluded ? Euro(group.MarginCents) : null);
            }
        }

        // Intestazione
        Line("BELVINEX — Report", $"{data.From} → {data.To}",
            data.SiteCode is null ? "tutte le sedi" : StatisticsViewModel.SiteLabel(data.SiteCode),
            "generato " + data.GeneratedAt);
        sb.AppendLine();

        var totals = data.Totals;
        Line("Totali");
        Line("Documenti", totals.SalesCount);
        Line("Lordo", Euro(totals.GrossCents));
        Line("Sconti", Euro(totals.DiscountCents));
        Line("Venduto", Euro(totals.NetCents));
        Line("Scontrino medio", Euro(totals.AverageTicketCents));
        Line("Contanti", Euro(totals.CashCents));
        Line("Carte", Euro(totals.CardCents));
        Line("Altri pagamenti", Euro(totals.OtherPaymentsCents));
        // These rows carry a count followed by an amount, so they have one more cell than the
        // single-value rows above.
        Line("Annullati", totals.CancelledCount, Euro(totals.CancelledCents));
        Line("Resi", totals.ReturnsCount, Euro(totals.ReturnedCents));
        Line("Registrazioni interne", totals.InternalCount, Euro(totals.InternalCents));
        if (data.CostsIncluded)
        {
            Line("Costo del venduto verificabile", Euro(totals.CostCents));
            // A null MarginPercent yields "" rather than null, so the row still has its third
            // cell.
            Line("Margine", Euro(totals.MarginCents),
                totals.MarginPercent is { } m ? m.ToString("0.0", Money.Italian) + " %" : "");
        }

        sb.AppendLine();
        Line("Andamento", "Periodo", "Documenti", "Totale", "Contanti", "Carte",
            data.CostsIncluded ? "Margine" : null);
        // Each period row starts with an empty cell so its values fall under the "Periodo" header
        // and the columns after it.
        foreach (var period in data.Periods)
        {
            Line("", period.Period, period.Count, Euro(period.TotalCents),
                Euro(period.CashCents), Euro(period.CardCents),
                data.CostsIncluded ? Euro(period.MarginCents) : null);
        }

        Table("Per sede", data.BySite);
        Table("Per operatore", data.ByOperator);
        Table("Per categoria", data.ByCategory, quantity: true);
        Table("Per tipo di riga", data.ByLineKind, quantity: true);
        Table("Per metodo di pagamento", data.ByPaymentMethod);
        Table("Per tipo di documento", data.ByDocumentType);

        sb.AppendLine();
        Line("Articoli più venduti", "Codice", "Descrizione", "Categoria", "Quantità",
            "Totale", data.CostsIncluded ? "Costo" : null, data.CostsIncluded ? "Margine" : null);
        // Null Code and Category become "" because a null would be dropped and shift every later
        // cell one column to the left.
        foreach (var p in data.TopProducts)
            Line("", p.Code ?? "", p.Description, p.Category ?? "", Qty(p.Quantity),
                Euro(p.TotalCents), data.CostsIncluded ? Euro(p.CostCents) : null,
                data.CostsIncluded ? Euro(p.MarginCents) : null);

        sb.AppendLine();
        var repairs = data.Repairs;
        Line("Riparazioni");
        Line("Accettate", repairs.Accepted);
        Line("Consegnate", repairs.Delivered, Euro(repairs.DeliveredCents));
        Line("Annullate", repairs.Cancelled);
        Line("Aperte ora", repairs.OpenNow);
        Line("Acconti incassati", Euro(repairs.DepositsCents));
        // A null average gives an empty cell instead of a number.
        Line("Giorni medi fino a pronto",
            repairs.AverageDaysToReady is { } d ? d.ToString("0.0", Money.Italian) : "");
        Table("Riparazioni per stato", repairs.ByStatus);
        Table("Consegne per tecnico", repairs.ByTechnician);
        Table("Riparazioni per dispositivo", repairs.ByDeviceType);

        sb.AppendLine();
        var t = data.Telecom;
        Line("Pratiche gestori");
        Line("Pratiche", t.Count);
        Line("Attive", t.Active);
        // When CommissionCents is null, this line is left out completely instead of showing an
        // empty amount.
        if (t.CommissionCents is { } h) Line("Provvigioni confermate", Euro(h));
        Line("Quota confermata operatore", Euro(t.OperatorCommissionCents));
        Table("Pratiche per gestore", t.ByCarrier);
        Table("Pratiche per operazione", t.ByOperation);
        // Unlike the tables above, this one is written only when it has groups, so an empty
        // operator breakdown gets no header either.
        if (t.ByOperator.Count > 0) Table("Pratiche per operatore", t.ByOperator);

        sb.AppendLine();
        Line("Documenti del periodo", "Numero", "Data", "Sede", "Operatore", "Cliente",
            "Tipo", "Stato", "Totale", "Sconto", "Pagamenti", "Fiscale", data.CostsIncluded ? "Costo" : null,
            data.CostsIncluded ? "Margine" : null);
        // As with products, nullable names are replaced by "" so the document columns keep their
        // positions.
        foreach (var r in rows)
            Line("", r.DisplayNumber, r.BusinessDate, r.SiteCode, r.OperatorName ?? "",
                r.CustomerName ?? "", r.DocumentType, r.Status, Euro(r.TotalCents),
                Euro(r.DiscountCents), r.Payments, r.FiscalStatus,
                data.CostsIncluded ? Euro(r.CostCents) : null, data.CostsIncluded ? Euro(r.MarginCents) : null);

        return sb.ToString();
    }

    /// <summary>
    /// Null gives an empty string. Otherwise cents are divided by 100 as a decimal, so 1250 becomes
    /// "12,50" and -1250 becomes "-12,50".
    /// </summary>
    private static string Euro(long? cents) => cents is { } value
        ? (value / 100m).ToString("0.00", Money.Italian) : "";
    /// <summary>
    /// Up to two decimals with trailing zeros dropped: 2.5 becomes "2,5" and 3.0 becomes "3".
    /// </summary>
    private static string Qty(double quantity) => quantity.ToString("0.##", Money.Italian);

    /// <summary>CSV che segue la convenzione italiana di Excel: «;» e decimali con «,».
    /// Un testo che inizia con «=», «+», «-» o «@» non può mai diventare una formula.</summary>
    private static string Cell(object? value)
    {
        // int and long use the invariant culture, so they are written without group separators.
        // Other non-string values use their own ToString().
        var text = value switch { null => "", string s => s, int i => i.ToString(CultureInfo.InvariantCulture),
            long l => l.ToString(CultureInfo.InvariantCulture), _ => value.ToString() ?? "" };
        // Only string values get the apostrophe prefix, and the check looks past leading spaces,
        // so " =SUM(...)" is guarded too. A string that reads as a plain number, such as a
        // negative amount like "-12,50" from Euro, is left as it is so it stays numeric.
        if (value is string && text.TrimStart().Length > 0 && "=+-@".Contains(text.TrimStart()[0])
            && !decimal.TryParse(text, NumberStyles.Number, Money.Italian, out _))
            text = "'" + text;
        // A cell containing a semicolon, quote or line break is wrapped in quotes, with inner
        // quotes doubled: a"b;c becomes "a""b;c". Other cells are written unquoted.
        return text.IndexOfAny([';', '"', '\n', '\r']) < 0 ? text
            : "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
