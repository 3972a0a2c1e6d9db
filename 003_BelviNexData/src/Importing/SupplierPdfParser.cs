/*
 * Reads a supplier price-list PDF with PdfPig and turns it into product rows plus Italian
 * warnings. Parse checks size, header and page count, picks one of two supplier layouts from
 * page-one text, and takes the first dd/MM/20yy date as the list date. On each page, thin
 * horizontal drawn rules reaching past a layout-specific column cut become row boundaries. Words
 * between two boundaries form a row, split into a label left of the cut and a price area right of
 * it. Rows are then de-duplicated and general warnings appended.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BelviNex.Core.Contracts;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace BelviNex.Data.Importing;

public static class SupplierPdfParser
{
    public const int MaxBytes=10*1024*1024;
    private static string Clean(string value)=>Regex.Replace(value,@"\s+"," ").Trim();
    /// <summary>
    /// Words are ordered top to bottom by Bottom/3 rounded, so bottoms 699.0 and 700.4 (233.0 and
    /// 233.47, both 233) read as one line, then left to right.
    /// </summary>
    private static string Text(IEnumerable<Word> words)=>Clean(string.Join(" ",words.OrderByDescending(w=>Math.Round(w.BoundingBox.Bottom/3)).ThenBy(w=>w.BoundingBox.Left).Select(w=>w.Text)));
    public static SupplierParsed Parse(byte[] bytes)
    {
        if(bytes.Length>MaxBytes||bytes.Length==0||!bytes.AsSpan().StartsWith("%PDF-"u8))throw new InvalidDataException("PDF non valido o superiore a 10 MB.");
        using var doc=PdfDocument.Open(bytes);
        if(doc.NumberOfPages>60)throw new InvalidDataException("Massimo 60 pagine per listino.");
        var first=Text(doc.GetPage(1).GetWords());
        var fmt=first.Contains("listini@fornitore-uno.example",StringComparison.OrdinalIgnoreCase)?"techlist":(first.Contains("MEDIA3TRADING",StringComparison.OrdinalIgnoreCase)||first.Contains("Media 3 Trading",StringComparison.OrdinalIgnoreCase)?"media3":"unknown");
        if(fmt=="unknown")throw new InvalidDataException("Formato fornitore non riconosciuto: originale conservato, lettura da configurare.");
        // With no date, Match gives an empty Value, TryParseExact fails and pub stays null.
        string? pub=DateOnly.TryParseExact(Regex.Match(first,@"\b(\d{2}/\d{2}/20\d{2})\b").Value,"dd/MM/yyyy",CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)?d.ToString("yyyy-MM-dd"):null;
        var items=new List<SupplierParsedItem>();var warnings=new List<string>();string vat="unknown";
        foreach(var page in doc.GetPages())
        {
            var words=page.GetWords().ToList();
            double cut=page.Width*(fmt=="techlist"?0.831:0.755);
            // Only drawn shapes wider than 25, flatter than 2 and ending right of cut are kept,
            // i.e. rules crossing the price column. Their mid-heights are sorted top first, since
            // PDF y grows upward.
            var lines=page.Paths.SelectMany(p=>p).SelectMany(c=>c.Commands).Select(c=>c.GetBoundingRectangle()).Where(b=>b.HasValue).Select(b=>b!.Value).Where(b=>b.Width>25&&b.Right>cut&&b.Height<2).Select(b=>(b.Top+b.Bottom)/2).OrderByDescending(y=>y).ToList();
            // A rule within 2 points of the last kept one is dropped, so a doubled rule gives one
            // boundary.
            var bounds=new List<double>();foreach(var y in lines)if(bounds.Count==0||Math.Abs(bounds[^1]-y)>2)bounds.Add(y);
            if(bounds.Count<2){warnings.Add($"Pagina {page.Number}: griglia non riconosciuta, revisione necessaria.");continue;}
            for(int i=0;i<bounds.Count-1;i++)
            {
                double top=bounds[i],bottom=bounds[i+1];
                if(top-bottom<5)continue;
                // A word joins a row when its vertical centre is below top and at or above bottom,
                // so no word falls in two rows.
                var row=words.Where(w=>(w.BoundingBox.Bottom+w.BoundingBox.Top)/2<top&&(w.BoundingBox.Bottom+w.BoundingBox.Top)/2>=bottom).ToList();
                var right=Text(row.Where(w=>w.BoundingBox.Left>=cut));var txf=Text(row);
                // Once set from a PREZZO header row, vat carries over to later rows and pages.
                if(fmt=="techlist"&&right.Contains("PREZZO",StringComparison.OrdinalIgnoreCase))vat=txf.Contains("IVAT",StringComparison.OrdinalIgnoreCase)?"gross":"unknown";
                // Matches Italian amounts: "1.234,56" loses its dots, parses with it-IT as 1234.56
                // and becomes 123456 cents. ARRIVO rows are kept even without a price.
                var m=Regex.Match(right,@"(?:€\s*)?((?:\d{1,3}(?:\.\d{3})+|\d+),\d{2})(?:\s*€)?");var inc=right.Contains("ARRIVO",StringComparison.OrdinalIgnoreCase);
                if(!m.Success&&!inc)continue;
                string label=Text(row.Where(w=>w.BoundingBox.Left<cut));if(label.Length<5){warnings.Add($"Pagina {page.Number}: prezzo senza descrizione.");continue;}
                long? cents=m.Success?decimal.ToInt64(decimal.Parse(m.Groups[1].Value.Replace(".",""),CultureInfo.GetCultureInfo("it-IT"))*100):null;
                // A null cents matches neither pattern, so priceless ARRIVO rows pass.
                if(cents is <=0 or >100000000){warnings.Add($"Pagina {page.Number}: prezzo fuori limite.");continue;}
                var brand=Regex.Match(label,@"\b(APPLE|SAMSUNG|XIAOMI|MOTOROLA|NOKIA|OPPO|REALME|HONOR|HUAWEI|SONY|NINTENDO|LENOVO|ASUS|ACER|HP|DELL|TCL|LG|BRONDI|JBL|PHILIPS|AKAI)\b",RegexOptions.IgnoreCase).Value.ToUpperInvariant();
                var basis=fmt=="techlist"?"net":"unknown";if(fmt=="techlist"){if(vat=="gross"||txf.Contains("SI INTENDE IVATO",StringComparison.OrdinalIgnoreCase))warnings.Add($"Pagina {page.Number}: dicitura IVA inclusa nel PDF per {label}; base IVA esclusa impostata su indicazione del proprietario, verificare la riga.");}
                items.Add(new(page.Number,label,brand,cents,basis,inc?"incoming":"listed",txf));
            }
        }
        // Rows equal in description, cost, basis and availability keep only the first, whatever
        // their page.
        var distinct=items.DistinctBy(x=>(x.Description,x.CostCents,x.VatBasis,x.Availability)).ToList();
        if(items.Count!=distinct.Count)warnings.Add($"Eliminate {items.Count-distinct.Count} righe identiche ripetute nel PDF.");
        if(pub is null)warnings.Add("Data del listino non riconosciuta.");if(distinct.Count==0)warnings.Add("Nessun prodotto riconosciuto.");
        warnings.Add("La presenza nel listino non conferma quantità o disponibilità attuale. Verificare le indicazioni a colori sull’originale.");
        if(fmt=="techlist")warnings.Add("Prezzi di acquisto Techlist impostati IVA esclusa su indicazione del proprietario (11/10/2026). Le diciture originali restano nel PDF.");
        return new(fmt,fmt=="techlist"?"Techlist":"Media 3 Trading",pub,distinct,warnings);
    }
}
