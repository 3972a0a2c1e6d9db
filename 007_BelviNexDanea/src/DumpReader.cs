/*
 * Reads a folder of per-table JSON Lines files and turns them into one dataset of VAT codes,
 * categories, price lists, customers, products, stock levels, documents and movements. Read first
 * checks the folder with LooksLikeDump. It then pulls each table through Rows, which yields one
 * parsed row per non-blank line, and maps fields with the S, D and L accessors, which turn
 * missing, null or blank values into null. Document lines and VAT summaries are grouped by
 * document id before the header table is read, so each header can pick up its own rows. Cross
 * references between records are built as "Table:id" strings.
 */
using System.Globalization;
using System.Text.Json;

namespace BelviNex.Danea;

/// <summary>
/// Legge un dump di Danea (Danea e' Firebird e non si puo' aprire qui):
/// una cartella con `schema.json` e un `<TABELLA>.jsonl` per ogni tabella.
/// Mappa le tabelle Danea real-world nei tipi di dominio.
/// </summary>
public static class DumpReader
{
    /// <summary>
    /// Only checks that the two files exist; neither is opened, so a folder with malformed content
    /// still passes.
    /// </summary>
    public static bool LooksLikeDump(string directory) =>
        File.Exists(Path.Combine(directory, "schema.json"))
        && File.Exists(Path.Combine(directory, "TArticoli.jsonl"));

    /// <summary>
    /// Each table file is read once and fully materialized. A missing optional table becomes an
    /// empty list, because Rows yields nothing for an absent file.
    /// </summary>
    public static DaneaDataset Read(string directory)
    {
        if (!LooksLikeDump(directory))
            throw new FileNotFoundException("La cartella non contiene un dump Danea (schema.json / TArticoli.jsonl).");

        var warnings = new List<string>();

        // --- tabelle di classificazione ---
        var vat = Rows(directory, "TIva")
            .Select(r => new DaneaVat(
                S(r, "CodIva") ?? "",
                (double)(D(r, "PercIva") ?? 0),
                (S(r, "ClasseIva") ?? "Imponibile").Split('.')[0],
                S(r, "DescIva"),
                L(r, "Ecr_Reparto")))
            .Where(v => v.Code.Length > 0)
            .ToList();

        // Top-level categories get a null Sub, and subcategory rows are appended with their parent
        // name. A subcategory row with no sub name is dropped, but one with an empty parent name
        // is kept.
        var categories = Rows(directory, "TCategorie")
            .Select(r => (Category: S(r, "NomeCategoria") ?? "", Sub: (string?)null))
            .Where(c => c.Category.Length > 0)
            .Concat(Rows(directory, "TSottocategorie")
                .Select(r => (Category: S(r, "NomeCategoria") ?? "", Sub: S(r, "NomeSottocategoria")))
                .Where(c => c.Sub is not null))
            .ToList();

        // Visible is true only when Visibile is exactly 1, so a missing value gives false.
        var priceLists = Rows(directory, "TListini")
            .Select(r => (Code: S(r, "IDListino") ?? "", Name: S(r, "NomeListino") ?? "", Visible: L(r, "Visibile") == 1))
            .Where(p => p.Code.Length > 0)
            .ToList();

        // --- anagrafiche ---
        var customers = Rows(directory, "TAnagrafica").Select(r => new DaneaCustomer(
            $"TAnagrafica:{L(r, "IDAnagr")}",
            S(r, "CodAnagr"),
            S(r, "Nome") ?? ("Cliente " + S(r, "CodAnagr")),
            S(r, "Indirizzo"), S(r, "Cap"), S(r, "Citta"), S(r, "Prov"), S(r, "Nazione"),
            S(r, "CodiceFiscale"), S(r, "PartitaIva"),
            S(r, "Tel"), S(r, "Cell"), S(r, "Email"), S(r, "Pec"), S(r, "Note"),
            L(r, "Fornitore") == 1)).ToList();

        // --- articoli + giacenze principali ---
        var products = Rows(directory, "TArticoli").Select(r =>
        {
            // Prezzi dei listini "1".."9" (netto e ivato), solo quelli valorizzati.
            var byList = new Dictionary<int, (decimal? Net, decimal? Gross)>();
            // A list index is kept when either price is nonzero. For example, net null and gross
            // 12.20 stores (null, 12.20), while both zero or missing stores nothing.
            for (var i = 1; i <= 9; i++)
            {
                var net = D(r, $"PrezzoNetto{i}");
                var gross = D(r, $"PrezzoIvato{i}");
                if (net.GetValueOrDefault() != 0 || gross.GetValueOrDefault() != 0) byList[i] = (net, gross);
            }

            // The cost falls back from the supplier net price to the last load price when the
            // first is missing or zero. A zero left after the fallback becomes null, so 0 and 0
            // give null.
            var pNetto = D(r, "PrezzoNettoForn");
            if (pNetto is null or 0m) pNetto = D(r, "PrezzoUltimoCarico");
            if (pNetto == 0m) pNetto = null;

            // The code falls back to "ART" plus IDArticolo padded to five digits, so 42 gives
            // "ART00042". The description falls back to the code, then to an empty string.
            return new DaneaProduct(
                $"TArticoli:{L(r, "IDArticolo")}",
                S(r, "CodArticolo") ?? $"ART{L(r, "IDArticolo"):00000}",
                S(r, "CodBarre"),
                S(r, "Desc") ?? (S(r, "CodArticolo") ?? ""),
                S(r, "NomeCategoria"), S(r, "NomeSottocategoria"),
                S(r, "Produttore"), S(r, "Udm"), S(r, "CodIva"),
                pNetto, D(r, "PrezzoNetto1"), D(r, "PrezzoIvato1"), null, null, null,
                L(r, "GestMagazzino") == 1, S(r, "Note"), S(r, "CodArticoloForn"),
                byList);
        }).ToList();

        // Giacenze del solo magazzino principale.
        var stockLevels = Rows(directory, "TArticoliMagazz")
            .Where(r => S(r, "Magazz") == "Principale")
            .Select(r => new DaneaStockLevel(
                $"TArticoli:{L(r, "IDArticolo")}",
                "Principale",
                D(r, "QtaCaricata") ?? 0, D(r, "QtaScaricata") ?? 0, D(r, "QtaImpegnata") ?? 0,
                S(r, "Ubicazione"), D(r, "ScortaMin")))
            .ToList();

        // --- documenti (righe + riepilogo IVA legati per IDDoc) ---
        var rowsByDoc = Rows(directory, "TDocRighe")
            .GroupBy(r => L(r, "IDDoc") ?? 0)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => L(r, "IDDocRiga")).ToList());
        // As with document lines, rows without IDDoc fall under key 0. Each document's VAT entries
        // keep file order, while lines are sorted by IDDocRiga.
        var vatByDoc = Rows(directory, "TDocIva")
            .GroupBy(r => L(r, "IDDoc") ?? 0)
            .ToDictionary(g => g.Key, g => g.Select(r => (
                CodIva: S(r, "CodIva") ?? "",
                Net: D(r, "ImportoNetto") ?? 0m,
                Vat: D(r, "Iva") ?? 0m)).ToList());

        // A header with no IDDoc uses id 0, so it receives any lines and VAT rows that were
        // grouped under key 0.
        var documents = Rows(directory, "TDocTestate").Select(r =>
        {
            var id = L(r, "IDDoc") ?? 0;
            // The customer reference is set only when IDAnagr is present. Missing totals default
            // to zero.
            return new DaneaDocument(
                $"TDocTestate:{id}",
                S(r, "TipoDoc") ?? "?",
                L(r, "Num") ?? 0,
                S(r, "Numeraz"),
                S(r, "Data") ?? "",
                S(r, "DataOraStampa"),
                L(r, "IDAnagr") is { } a ? $"TAnagrafica:{a}" : null,
                S(r, "Magazz"),
                D(r, "TotNetto") ?? 0m,
                D(r, "TotIva") ?? 0m,
                D(r, "TotDoc") ?? 0m,
                S(r, "Pagamento"),
                S(r, "Note"),
                S(r, "NoteInterne"),
                S(r, "Extra1"), S(r, "Extra2"), S(r, "Extra3"), S(r, "Extra4"),
                (rowsByDoc.GetValueOrDefault(id) ?? []).Select(x =>
                {
                    // When IDArticoloScaricato is missing, the line carries no product reference
                    // and keeps only its own code and description.
                    var itemId = L(x, "IDArticoloScaricato");
                    var net = D(x, "ImportoNettoRiga") ?? 0m;
                    var gross = D(x, "ImportoIvatoRiga") ?? 0m;
                    // A missing quantity defaults to 1, and missing amounts default to 0. The
                    // stock-movement flag is true only when MovMagazz is 1.
                    return new DaneaDocumentRow(
                        $"TDocRighe:{L(x, "IDDocRiga")}",
                        itemId is null ? null : $"TArticoli:{itemId}",
                        S(x, "CodArticolo"), S(x, "Desc") ?? "",
                        D(x, "Qta") ?? 1m,
                        D(x, "PrezzoNetto") ?? 0m, D(x, "PrezzoIvato") ?? 0m,
                        S(x, "CodIva"),
                        net, gross, L(x, "MovMagazz") == 1, D(x, "PrezzoAcquisto"));
                }).ToList(),
                vatByDoc.GetValueOrDefault(id) ?? []);
        }).ToList();

        // Only movements of the main warehouse are kept, matching the stock levels. A movement
        // links to a document line only when IDDocRiga is present.
        var movements = Rows(directory, "TMovMagazz")
            .Where(r => S(r, "Magazz") == "Principale")
            .Select(r => new DaneaMovement(
                $"TMovMagazz:{L(r, "IDMovMagazz")}",
                $"TArticoli:{L(r, "IDArticolo")}",
                "Principale",
                S(r, "Data") ?? "",
                D(r, "QtaCaricata") ?? 0, D(r, "QtaScaricata") ?? 0,
                D(r, "PrezzoNetto"),
                L(r, "IDDocRiga") is { } row ? $"TDocRighe:{row}" : null,
                S(r, "Note")))
            .ToList();

        // Empty tables are reported as warnings and do not stop the read.
        if (customers.Count == 0) warnings.Add("Nessuna anagrafica nel dump.");
        if (products.Count == 0) warnings.Add("Nessun articolo nel dump.");

        return new DaneaDataset(vat, categories, priceLists, customers, products,
            stockLevels, documents, movements, warnings, "Dump Danea (Firebird) in " + directory);
    }

    // --- jsonl helpers ---

    private static IEnumerable<JsonElement> Rows(string directory, string table)
    {
        // Each line is parsed on its own, so a malformed line throws during enumeration of that
        // table.
        var file = Path.Combine(directory, table + ".jsonl");
        if (!File.Exists(file)) yield break;
        foreach (var line in File.ReadLines(file))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            using var doc = JsonDocument.Parse(line);
            // Clone is needed because the document is disposed at the end of each iteration.
            // Without it, the yielded element would point into freed memory.
            yield return doc.RootElement.Clone();
        }
    }

    /// <summary>
    /// Strings are trimmed, and other kinds return their raw JSON text, so the number 5 gives "5"
    /// and true gives "true". Whitespace-only values become null.
    /// </summary>
    private static string? S(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? (v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : v.GetRawText())?.Trim() switch
            {
                null => null,
                { Length: 0 } => null,
                var text => text,
            }
            : null;

    /// <summary>
    /// JSON numbers are read directly. Strings are parsed with the invariant culture and
    /// NumberStyles.Any, so "1,234.50" gives 1234.50, and an unparsable string gives null.
    /// </summary>
    private static decimal? D(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
        if (v.ValueKind == System.Text.Json.JsonValueKind.Number) return v.GetDecimal();
        return decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    private static long? L(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
        // Whole numbers are read exactly. A fractional or out-of-range number goes through double
        // and is truncated, so 3.9 gives 3.
        if (v.ValueKind == System.Text.Json.JsonValueKind.Number) return v.TryGetInt64(out var l) ? l : (long)v.GetDouble();
        // Strings are parsed as plain integers, so "12" gives 12, while "12.0" gives null.
        return long.TryParse(v.GetString(), out var x) ? x : null;
    }
}
