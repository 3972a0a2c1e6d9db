/*
 * Turns a sale into a receipt text file for the Olivetti ELA Execute program, or refuses with an
 * error. Callers use IsConfigured to pick between two implementations. The unconfigured one always
 * throws. The ELA one first checks every sale line and payment against its templates and maps,
 * then fills each template by placeholder replacement. It encodes the result as Latin-1 and passes
 * it to AtomicFileDispatch with a per-sale file path and marker path. Any failed check throws
 * before delivery, so no partial file is written.
 */
using System.Text;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Printing;

/// <summary>
/// Interfaccia della stampa fiscale.
/// </summary>
public interface IFiscalPrinter {
    string Name { get; }
    bool IsConfigured { get; }
    Task<string> SendReceiptAsync(SaleDto sale, CancellationToken ct);
}

/// <summary>
/// IsConfigured is false and every send throws, so a caller that tries to print anyway gets a
/// message saying the sale is still recorded.
/// </summary>
public sealed class NotConfiguredFiscalPrinter : IFiscalPrinter {
    public string Name => "Cassa fiscale non configurata";
    public bool IsConfigured => false;
    public Task<string> SendReceiptAsync(SaleDto sale, CancellationToken ct)
        => throw new InvalidOperationException(
            "Stampante fiscale non configurata su questa postazione: configurare ELA Execute (Olivetti) in " +
            "Impostazioni → Stampa. La vendita è stata comunque registrata.");
}

/// <summary>
/// ELA Execute Olivetti: scrive lo scontrino come file di testo a partire dai modelli configurabili
/// di riga e di pagamento. Senza modelli configurati l'invio è rifiutato.
/// </summary>
public sealed class ElaExecuteFiscalPrinter(
    string exportPath,
    string lineTemplate,
    IReadOnlyDictionary<string, int> paymentMap,
    IReadOnlyDictionary<string, int> departmentByVat,
    string? paymentTemplate = null) : IFiscalPrinter {
    public string Name => "Olivetti ELA Execute";
    /// <summary>
    /// All three settings are required. paymentTemplate defaults to null, so an instance built
    /// without it never counts as configured. This is what makes the null-forgiving use of
    /// paymentTemplate in the payment loop hold.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(exportPath) && !string.IsNullOrWhiteSpace(lineTemplate)
        && !string.IsNullOrWhiteSpace(paymentTemplate);

    public async Task<string> SendReceiptAsync(SaleDto sale, CancellationToken ct) {
        if (!IsConfigured) {
            throw new InvalidOperationException("ELA Execute: percorso di esportazione o modello di riga non configurati. Serve il TXT campione del negozio per il collaudo.");
        }
        // GetDirectoryName yields null for a root path, so such a path is rejected here. Files are
        // written next to the configured export file.
        string dir = Path.GetDirectoryName(exportPath) ?? throw new InvalidOperationException("Percorso ELA non valido.");
        if (!Directory.Exists(dir)) {
            throw new InvalidOperationException($"La cartella ELA Execute non esiste su questa postazione: {dir}. Verificare che il programma Olivetti sia installato qui.");
        }
        var sb = new StringBuilder();
        const decimal cent = 100m;
        foreach (var line in sale.Lines) {
            // Quantities must be finite, positive and have at most two decimals to match the
            // "0.##" output. For example, 0.333 fails because it rounds to 0.33, while 1.5 passes.
            if (!double.IsFinite(line.Quantity) || line.Quantity <= 0 || Math.Round(line.Quantity, 2) != line.Quantity) {
                throw new InvalidOperationException("Quantità non rappresentabile nel profilo ELA a due decimali. Nessun file inviato.");
            }
            // The line total is recomputed and must equal the stored one. For example, 250 cents
            // times 3 is 750, minus a 50 discount gives 700. A line whose total also carries a
            // share of a sale-wide discount differs and is rejected.
            long expectedTotal = Money.RoundCents((decimal)line.UnitPriceCents * (decimal)line.Quantity) - line.DiscountCents;
            if (expectedTotal != line.TotalCents) {
                throw new InvalidOperationException("Il profilo ELA non gestisce lo sconto complessivo ripartito. Nessun file inviato: serve un profilo verificato per questa vendita.");
            }
            // Without a {sconto} field, a line discount would be dropped from the file while still
            // lowering the total.
            if (line.DiscountCents > 0 && !lineTemplate.Contains("{sconto}", StringComparison.Ordinal)) {
                throw new InvalidOperationException("Il modello ELA non contiene il campo sconto. Nessun file inviato.");
            }
            if (line.VatCode is null || !departmentByVat.TryGetValue(line.VatCode, out int department)) {
                throw new InvalidOperationException($"Reparto fiscale non configurato per {line.VatCode}");
            }
            // Cent amounts are divided by decimal 100 and formatted with the invariant culture, so
            // 1999 becomes "19.99" on any system locale.
            sb.Append(lineTemplate
                .Replace("{descrizione}", Sanitize(line.Description))
                .Replace("{quantita}", line.Quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{prezzo}", (line.UnitPriceCents / cent).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{prezzo_cent}", line.UnitPriceCents.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{reparto}", department.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{sconto}", (line.DiscountCents / cent).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            sb.Append("\r\n");
        }
        foreach (var payment in sale.Payments) {
            // Every payment method must map to a fiscal code. An unmapped method aborts before
            // anything is written.
            if (!paymentMap.TryGetValue(payment.Method, out int code)) {
                throw new InvalidOperationException($"Pagamento fiscale non configurato: {payment.Method}");
            }
            sb.Append(paymentTemplate!
                .Replace("{codice}", code.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{importo}", (payment.AmountCents / cent).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))
                .Replace("{importo_cent}", payment.AmountCents.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            sb.Append("\r\n");
        }
        // The sale Id is inserted before the extension, so "scontrino.txt" with Id 42 becomes
        // "scontrino-42.txt" in the same folder.
        string target = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(exportPath)}-{sale.Id}{Path.GetExtension(exportPath)}");
        string marker = Path.Combine(dir, ".elravia-dispatch", $"sale-{sale.Id}.sent");
        // Exception fallbacks make GetBytes throw on any character outside Latin-1 instead of
        // replacing it with a question mark.
        var latin1 = Encoding.GetEncoding("iso-8859-1", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        return await AtomicFileDispatch.DeliverAsync(target, marker, latin1.GetBytes(sb.ToString()), ct);
    }

    /// <summary>
    /// Removes semicolons and CR/LF characters, so a description cannot split a record across
    /// lines. It then keeps at most the first 40 remaining characters.
    /// </summary>
    private static string Sanitize(string text) => new string(text.Where(ch => ch != ';' && ch != '\r' && ch != '\n').Take(40).ToArray());
}
