/*
 * Turns a PDF price list into structured installment offers for devices. ParsePdf checks the
 * bytes, rebuilds each page's text lines from word positions and passes them to ParseLines.
 * ParseLines walks the lines in order as a small state machine: a section header sets the group, a
 * "CONTRIBUTO INIZIALE" line opens a device, matching condition lines add plans to it, and a Kasko
 * line closes it. Problems are gathered as Italian messages instead of exceptions, so a partial
 * result comes back together with what could not be read.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BelviNex.Core.Contracts;
using UglyToad.PdfPig;

namespace BelviNex.Data.Importing;

public static class VodafoneBusinessParser
{
    public const int MaxBytes = 16 * 1024 * 1024;

    public static BusinessParsed ParsePdf(byte[] bytes)
    {
        // Rejects empty input, input over MaxBytes and anything without the PDF header before the
        // library parses it.
        if (bytes.Length > MaxBytes || bytes.Length == 0 || !bytes.AsSpan().StartsWith("%PDF-"u8))
            throw new InvalidDataException("Carica un PDF valido, massimo 16 MB.");

        using var document = PdfDocument.Open(bytes);
        if (document.NumberOfPages > 100) throw new InvalidDataException("Massimo 100 pagine.");

        var lines = new List<BusinessPdfLine>();
        foreach (var page in document.GetPages())
        {
            var rows = new List<(double Y, List<UglyToad.PdfPig.Content.Word> Words)>();
            foreach (var word in page.GetWords())
            {
                var y = word.BoundingBox.Bottom;
                // Each row keeps the Y of its first word, so bottoms of 700.0 and 701.8 share a
                // row, but 703.0 starts a new one because it is 3 away from 700.0.
                var row = rows.FindIndex(r => Math.Abs(r.Y - y) <= 2.5);
                if (row < 0) { rows.Add((y, [])); row = rows.Count - 1; }
                rows[row].Words.Add(word);
            }
            // PDF Y grows upward, so descending Y gives top-to-bottom order, and words sorted by
            // left edge read left to right.
            lines.AddRange(rows
                .OrderByDescending(r => r.Y)
                .Select(r => new BusinessPdfLine(page.Number, Clean(string.Join(" ", r.Words.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))))));
        }
        return ParseLines(lines);
    }

    public static BusinessParsed ParseLines(IEnumerable<BusinessPdfLine> input)
    {
        // Text is cleaned again so lines supplied directly behave the same as lines built by
        // ParsePdf.
        var lines = input.Select(l => l with { Text = Clean(l.Text) }).ToList();
        var flat = string.Join('\n', lines.Select(l => l.Text));
        // Italian month names are parsed with the it-IT culture; the date is kept as yyyy-MM-dd,
        // or null when it is missing or unparseable.
        var validity = Regex.Match(flat, @"Validit[aà]\s+dal\s+(\d{1,2})\s+([a-z]+)\s+(20\d{2})", RegexOptions.IgnoreCase);
        DateOnly parsedDate;
        string? validity_ = validity.Success &&
            DateOnly.TryParseExact($"{validity.Groups[1]} {validity.Groups[2]} {validity.Groups[3]}", "d MMMM yyyy",
                CultureInfo.GetCultureInfo("it-IT"), DateTimeStyles.None, out parsedDate)
            ? parsedDate.ToString("yyyy-MM-dd") : null;
        bool isBusiness = Regex.IsMatch(flat, @"LISTINO OFFERTA BUSINESS", RegexOptions.IgnoreCase);

        var products = new List<BusinessDevice>();
        var errors = new List<string>();
        string group = "", metadataBuffer = "";
        BusinessDevice? current = null;
        var plans = new List<BusinessPlan>();
        var notes = new List<string>();
        // Closes the open device by copying its plans and distinct notes into it, then clears the
        // shared state. It runs before each new device or section and once after the loop, so no
        // device is lost.
        void Finish()
        {
            if (current is null) return;
            if (plans.Count == 0) errors.Add($"Pagina {current.Page}: nessuna modalità leggibile per {current.Title}.");
            products.Add(current with { Plans = [.. plans], Warnings = [.. notes.Distinct()] });
            current = null; plans.Clear(); notes.Clear();
        }

        foreach (var line in lines)
        {
            var text = line.Text;
            if (Regex.IsMatch(text, @"^(SMARTPHONE|TABLET\s*&\s*VIK|RETE FISSA|ACCESSORI)$", RegexOptions.IgnoreCase))
            {
                Finish(); group = text.ToUpperInvariant(); metadataBuffer = ""; continue;
            }
            // Lines before any header, and lines in the fixed-line or accessories sections, are
            // skipped.
            if (group is not ("SMARTPHONE" or "TABLET & VIK")) continue;

            var contributionAt = text.IndexOf("CONTRIBUTO INIZIALE", StringComparison.OrdinalIgnoreCase);
            if (contributionAt >= 0)
            {
                Finish();
                // Text before the marker is the title; when the marker starts the line, the last
                // buffered brand line is used instead.
                var title = Clean(contributionAt > 0 ? text[..contributionAt] : metadataBuffer);
                metadataBuffer = "";
                title = Clean(Regex.Replace(title, @"\b(?:IMPORTO RATA|NUMERO RATE|METODO PAGAMENTO|PACCHETTO)\b", "", RegexOptions.IgnoreCase));
                if (title.Length == 0) errors.Add($"Pagina {line.Page}: modello non leggibile.");
                else current = new BusinessDevice((products.Count + 1).ToString(CultureInfo.InvariantCulture), title, group, line.Page, [], null, [], []);
                continue;
            }
            // A lone "EE" line that comes before any plan is treated as the end of the model name.
            if (current is not null && text == "EE" && plans.Count == 0) { current = current with { Title = current.Title + " EE" }; continue; }
            if (current is not null && text.StartsWith("ONE SERVICE KASKO", StringComparison.OrdinalIgnoreCase))
            {
                var m = Regex.Match(text, @"^ONE SERVICE KASKO\s+(.+?)\s+Colori:\s*(.*)$", RegexOptions.IgnoreCase);
                if (m.Success) current = current with { Kasko = m.Groups[1].Value, Colors = [.. m.Groups[2].Value.Split(',').Select(Clean).Where(s => s.Length > 0)] };
                else notes.Add("Kasko o colori da verificare nel PDF.");
                // A Kasko line ends the device even when it could not be fully read.
                Finish(); continue;
            }

            // Example: "49,00 € Voce; Dati 12,50 € 30 CDC/RID" gives down 4900, rate 1250, term
            // 30, methods CDC and RID, and items "Voce" and "Dati"; a "-" in place of the first
            // amount means no down payment.
            var condition = Regex.Match(text,
                @"^(?:(\d+(?:[.,]\d{2})?)\s*(?:€|EUR)|(-))\s+(.+?)\s+(\d+(?:[.,]\d{2})?)\s*(?:€|EUR)\s+(\d+)\s+(CDC(?:\s*/\s*RID)?|RID)$",
                RegexOptions.IgnoreCase);
            if (condition.Success)
            {
                if (current is null) { errors.Add($"Pagina {line.Page}: condizioni senza modello."); continue; }
                // Terms outside 1–120 or out-of-range amounts discard the line with an error.
                if (!int.TryParse(condition.Groups[5].Value, out var term) || term is < 1 or > 120 ||
                    !TryCents(condition.Groups[4].Value, out var rate) ||
                    (condition.Groups[1].Success && !TryCents(condition.Groups[1].Value, out _)))
                { errors.Add($"Pagina {line.Page}: importi o durata non validi."); continue; }
                long? down = condition.Groups[1].Success && TryCents(condition.Groups[1].Value, out var d) ? d : null;
                plans.Add(new BusinessPlan(condition.Groups[3].Value,
                    [.. condition.Groups[3].Value.Split(';').Select(Clean).Where(s => s.Length > 0)],
                    down, rate, term, [.. Regex.Replace(condition.Groups[6].Value, @"\s", "").ToUpperInvariant().Split('/')], text));
                if (term != 30) notes.Add($"{term} rate come riportato nel PDF: verificare prima della proposta.");
                continue;
            }
            // Lines that carry currency or payment tokens but fail the pattern are reported, while
            // brand-led lines are buffered as title candidates.
            if (Regex.IsMatch(text, @"€|\bEUR\b|\bCDC\b|\bRID\b")) errors.Add($"Pagina {line.Page}: condizioni non riconosciute: {text}");
            else if (Regex.IsMatch(text, @"^(IPHONE|IPAD|SAMSUNG|MOTOROLA|HUAWEI|ZTE|SUM UP)\b", RegexOptions.IgnoreCase))
                metadataBuffer = text;
        }
        Finish();
        // Repeated titles are kept as separate entries, each marked with a warning.
        var duplicates = products.GroupBy(p => p.Title).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        products = products.Select(p => duplicates.Contains(p.Title)
            ? p with { Warnings = [.. p.Warnings, "Modello ripetuto: confrontare colori e condizioni delle diverse voci."] }
            : p).ToList();
        // Document-level checks run last, so the parsed products are still returned.
        if (!isBusiness) errors.Add("Il PDF non è un listino offerta Business riconosciuto.");
        if (validity_ is null) errors.Add("Data di validità assente o non riconosciuta.");
        if (products.Count == 0) errors.Add("Nessun dispositivo a rate riconosciuto.");
        return new BusinessParsed(isBusiness, validity_, products, errors,
        [
            "Disponibilità e quantità non confermate. Colori indicati dal listino; verificare IVA, Kasko, eventuale rata finale e altri costi nel PDF.",
            "Il subtotale dispositivo non comprende canoni, Kasko o costi non specificati. Rete fissa e accessori: consultare il PDF originale.",
        ]);
    }

    /// <summary>
    /// NFKC folds compatibility characters, such as non-breaking spaces, before whitespace is
    /// collapsed.
    /// </summary>
    static string Clean(string text) => Regex.Replace(text.Normalize(System.Text.NormalizationForm.FormKC), @"\s+", " ").Trim();
    static bool TryCents(string value, out long cents)
    {
        cents = 0;
        if (!decimal.TryParse(value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var euros) ||
            euros is < 0 or > 1_000_000) return false;
        // Comma or dot is accepted as the decimal mark, with no sign or thousands separator. For
        // example, "12,345" becomes 1234.5 and rounds away from zero to 1235 cents.
        cents = decimal.ToInt64(decimal.Round(euros * 100, 0, MidpointRounding.AwayFromZero));
        return true;
    }
}
