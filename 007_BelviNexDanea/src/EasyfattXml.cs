/*
 * Turns Easyfatt XML export strings into product, document and customer records using LINQ to XML.
 * Each Parse method loads the whole string, walks the expected elements and builds records through
 * two shared helpers: Text trims values and turns empty ones into null, and Decimal reads numbers
 * written with a comma or a dot. Record ids are strings prefixed with "xml:". A document row's
 * product id, "xml:{code}", has the same form as the id of the product it names. The methods keep
 * no state and can be called in any order; DetectFormat is a content sniff a caller can use to
 * choose a parser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace BelviNex.Danea;

/// <summary>Parsing degli XML di export Easyfatt.
/// I valori monetari sono decimali con punto (o virgola) come separatore. <c>Numbering</c> (suffisso
/// sezionale, es. <c>/F</c>) è incluso nella chiave del documento.</summary>
public static class EasyfattXml
{
    /// <summary>Formato riconosciuto dal contenuto dell'XML.</summary>
    public static string DetectFormat(string xml)
    {
        // Checks run in this order and the first match wins, so a text holding several of these
        // tags reports the earliest one listed. The match is a case-insensitive substring test,
        // unlike the parsers' case-sensitive root-name checks.
        if (xml.Contains("<EasyfattProducts", StringComparison.OrdinalIgnoreCase)) return "EasyfattProducts";
        if (xml.Contains("<EasyfattDocuments", StringComparison.OrdinalIgnoreCase)) return "EasyfattDocuments";
        if (xml.Contains("<EasyfattCustomers", StringComparison.OrdinalIgnoreCase)) return "EasyfattCustomers";
        if (xml.Contains("<EasyfattSuppliers", StringComparison.OrdinalIgnoreCase)) return "EasyfattSuppliers";
        return "sconosciuto";
    }

    /// <summary>
    /// export prodotti: <c>Mode="full|incremental"</c>; in incrementale anagrafiche
    /// parziali + eventuali <c>DeletedProducts</c> (codici da eliminare).
    /// </summary>
    public static (IReadOnlyList<DaneaProduct> Products, string Mode, IReadOnlyList<string> Deleted) ParseProducts(string xml)
    {
        // Malformed XML makes XDocument.Parse throw before this check runs.
        XElement root = XDocument.Parse(xml).Root ?? throw new FormatException("XML vuoto.");
        if (root.Name.LocalName != "EasyfattProducts")
            throw new FormatException("Il file non è un export prodotti Easyfatt.");

        // A missing Mode attribute means full, and so does any value other than "incremental" in
        // any letter case.
        string mode = (string?)root.Attribute("Mode") ?? "full";
        IEnumerable<XElement> nodes;
        // Incremental mode uses Descendants, so UpdatedProducts may sit at any depth. Full mode
        // reads only the direct Products child and yields nothing if that child is absent.
        if (mode.Equals("incremental", StringComparison.OrdinalIgnoreCase))
            nodes = root.Descendants("UpdatedProducts").Elements("Product");
        else
            nodes = root.Element("Products")?.Elements("Product") ?? Array.Empty<XElement>();

        List<DaneaProduct> list = new();
        foreach (XElement p in nodes)
        {
            // One product without a Code aborts the whole parse.
            string code = Text(p, "Code") ?? throw new FormatException("Prodotto senza codice.");
            // listini 1..9 (netto/lordo); un listino vale solo se almeno uno dei due prezzi è presente
            Dictionary<int, (decimal? N, decimal? G)> tiers = new();
            // For example, NetPrice2=10 with no GrossPrice2 stores tiers[2]=(10, null), while a
            // tier with neither price gets no entry.
            for (int i = 1; i <= 9; i++)
            {
                decimal? n = Decimal(p, $"NetPrice{i}"), g = Decimal(p, $"GrossPrice{i}");
                if (n.HasValue || g.HasValue) tiers[i] = (n, g);
            }
            // The description falls back to the code, and the cost falls back from NetCost to
            // SupplierNetPrice. Only the literal "true" turns ManageWarehouse on.
            list.Add(new DaneaProduct(
                $"xml:{code}", code, Text(p, "Barcode"), Text(p, "Description") ?? code,
                Text(p, "Category"), Text(p, "Subcategory"), Text(p, "Producer") ?? Text(p, "Brand"),
                Text(p, "Um"), (string?)p.Element("Vat")?.Attribute("Code") ?? Text(p, "Vat"),
                Decimal(p, "NetCost") ?? Decimal(p, "SupplierNetPrice"), Decimal(p, "NetPrice1"), Decimal(p, "GrossPrice1"),
                Decimal(p, "AvailableQty"),
                Text(p, "WarehouseLocation") ?? Text(p, "StockLocation"), Decimal(p, "MinStock"),
                string.Equals(Text(p, "ManageWarehouse"), "true", StringComparison.OrdinalIgnoreCase),
                Text(p, "Notes"), Text(p, "SupplierCode"),
                tiers));
        }

        // eliminazioni (campo "Code")
        XElement? deleted = root.Element("DeletedProducts");
        // Deleted entries that have no Code are dropped.
        List<string> del = deleted == null
            ? new() : deleted.Elements("Product").Select(p => Text(p, "Code")).Where(c => c != null).Select(c => c!).ToList();

        // The mode is lowercased, so "Incremental" comes back as "incremental".
        return (list, mode.ToLowerInvariant(), del);
    }

    /// <summary>export documenti: prezzo LORDO di riga = Price × (1 + aliquota/100).
    /// Un documento per elemento <c>Document</c>, chiave composita DocumentType-anno-Number-Numbering.</summary>
    public static IReadOnlyList<DaneaDocument> ParseDocuments(string xml)
    {
        XElement root = XDocument.Parse(xml).Root ?? throw new FormatException("XML vuoto.");
        if (root.Name.LocalName != "EasyfattDocuments")
            throw new FormatException("Il file non è un export documenti Easyfatt.");

        List<DaneaDocument> docs = new();
        int seq = 0;
        foreach (XElement e in root.Element("Documents")?.Elements("Document") ?? Array.Empty<XElement>())
        {
            seq++;
            string type = Text(e, "DocumentType") ?? "?";
            string date = Text(e, "Date") ?? "";
            // Only digits are kept, so "A-0012" becomes 12. If no digits remain, TryParse fails
            // and number stays 0.
            string numText = new string((Text(e, "Number") ?? "0").Where(char.IsDigit).ToArray());
            _ = long.TryParse(numText, out long number);
            string? numbering = Text(e, "Numbering");
            // The key is the type, the first four characters of Date, the number and the
            // numbering, with no separator before the numbering. For type I, number 12 and
            // numbering /F, this gives "xml:I:{first four chars}:12/F".
            string stableBase = $"xml:{type}:{date[..Math.Min(4, date.Length)]}:{number}{numbering}";

            List<DaneaDocumentRow> rows = new();
            int rowNum = 0;
            foreach (XElement r in e.Element("Rows")?.Elements("Row") ?? Array.Empty<XElement>())
            {
                rowNum++;
                // A missing Qty counts as 1 and a missing Price as 0.
                decimal qty = Decimal(r, "Qty") ?? 1m;
                decimal price = Decimal(r, "Price") ?? 0m;
                string? vatCodeStr = (string?)r.Element("VatCode")?.Attribute("Perc");
                // The rate comes from the Perc attribute. When it is missing or unparsable the
                // rate is 0. As in Decimal, a comma is turned into a dot here.
                decimal? vatRate = vatCodeStr != null && decimal.TryParse(vatCodeStr.Replace(',', '.'), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out decimal vr) ? vr : 0m;
                // For Price 100 and Perc 22: 100 × 1.22 = 122. The row totals below multiply this
                // already-rounded unit price by qty and round to 4 places again.
                decimal grossUnit = Math.Round(price * (1m + (vatRate ?? 0m) / 100m), 4);
                string? pcode = Text(r, "Code");
                // Row ids extend the document key with ":r{n}". Stock stays true unless the text
                // is exactly "false" in any case.
                rows.Add(new DaneaDocumentRow(
                    $"{stableBase}:r{rowNum}",
                    pcode == null ? null : $"xml:{pcode}", pcode,
                    Text(r, "Description") ?? "", qty, price,
                    grossUnit, Text(r, "VatCode"),
                    Math.Round(price * qty, 4), Math.Round(grossUnit * qty, 4),
                    !string.Equals(Text(r, "Stock"), "false", StringComparison.OrdinalIgnoreCase),
                    null));
            }

            string? custCode = Text(e, "CustomerCode");
            // Missing totals become 0, and DocReason is preferred over Notes. No payment entries
            // are produced.
            docs.Add(new DaneaDocument(
                stableBase, type, number, numbering,
                date, null,
                custCode == null ? null : $"xml:{custCode}",
                Text(e, "Warehouse"),
                Decimal(e, "TotalWithoutTax") ?? 0m, Decimal(e, "VatAmount") ?? 0m,
                Decimal(e, "Total") ?? 0m, Text(e, "PaymentName"),
                Text(e, "DocReason") ?? Text(e, "Notes"), Text(e, "InternalComment"),
                Text(e, "CustomField1"), Text(e, "CustomField2"),
                Text(e, "CustomField3"), Text(e, "CustomField4"),
                rows, Array.Empty<(string, decimal, decimal)>()));
        }
        return docs;
    }

    /// <summary>Anagrafiche (export Danea): clienti o fornitori.</summary>
    public static IReadOnlyList<DaneaCustomer> ParseCustomers(string xml, bool suppliers)
    {
        // The root name is not checked, and Descendants finds Customer or Supplier elements at any
        // depth.
        XElement root = XDocument.Parse(xml).Root ?? throw new FormatException("XML vuoto.");
        string node = suppliers ? "Supplier" : "Customer";
        return root.Descendants(node).Select(c =>
        {
            // Without a Code the id uses Name instead. If both are missing, the id ends right
            // after "cli:" or "forn:".
            string? code = Text(c, "Code");
            return new DaneaCustomer(
                "xml:" + (suppliers ? "forn" : "cli") + ":" + (code ?? Text(c, "Name")),
                code, Text(c, "Name") ?? "Senza nome",
                Text(c, "Address"), Text(c, "Postcode"), Text(c, "City"), Text(c, "Province"), Text(c, "Country"),
                Text(c, "FiscalCode"), Text(c, "VatCode"),
                Text(c, "Tel"), Text(c, "CellPhone"), Text(c, "EMail"), Text(c, "Pec"), Text(c, "Notes"),
                suppliers);
        }).ToList();
    }

    static string? Text(XElement e, string name)
    {
        // Value joins the text of all descendants, and whitespace-only content yields null.
        string? v = e.Element(name)?.Value?.Trim();
        return string.IsNullOrEmpty(v) ? null : v;
    }

    static decimal? Decimal(XElement e, string name)
    {
        // A comma is swapped for a dot before invariant parsing, so "12,5" gives 12.5. A value
        // like "1,000.00" becomes "1.000.00", fails to parse and returns null.
        string? v = Text(e, name);
        return v != null && decimal.TryParse(v.Replace(',', '.'), NumberStyles.Any,
            CultureInfo.InvariantCulture, out decimal d) ? d : null;
    }
}
