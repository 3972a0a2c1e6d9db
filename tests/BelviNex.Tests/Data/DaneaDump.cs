/*
 * Builds a fixture folder in the layout DumpReader reads: an empty schema.json and one .jsonl file
 * per table, each line one row serialised from an anonymous object. The rows point at each other
 * by ID and code (VAT code 22, category Accessori, article 1, customer 1, document 1), so an
 * import can link them, and the import tests read the folder back and assert the values derived
 * from them.
 */
using System.Text.Json;

namespace BelviNex.Tests.Data;

/// <summary>Writes a small Danea dump folder: a VAT code, a category, two products with stock, a customer and a receipt.</summary>
public static class DaneaDump
{
    public static string Write(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "schema.json"), "{}");
        // Serialises with default options, so property names keep their casing and no spaces are
        // written; the import test relies on that exact text when it rewrites "TipoDoc":"B".
        void Table(string name, params object[] rows) =>
            File.WriteAllLines(Path.Combine(folder, name + ".jsonl"), rows.Select(r => JsonSerializer.Serialize(r)));
        Table("TIva", new { CodIva = "22", PercIva = 22, ClasseIva = "Imponibile", DescIva = "Imponibile 22%" });
        Table("TCategorie", new { NomeCategoria = "Accessori" });
        Table("TAnagrafica", new { IDAnagr = 1, CodAnagr = "C001", Nome = "Anna Neri", Citta = "Napoli", Tel = "0811234567", CodiceFiscale = "NRENNA80A41F839X" });
        Table("TArticoli",
            new { IDArticolo = 1, CodArticolo = "COV01", CodBarre = "8001234567893", Desc = "Cover trasparente", NomeCategoria = "Accessori", CodIva = "22", PrezzoNettoForn = 2.5, PrezzoNetto1 = 8.2, PrezzoIvato1 = 10.0, GestMagazzino = 1 },
            new { IDArticolo = 2, CodArticolo = "CAV02", Desc = "Cavo USB-C", NomeCategoria = "Accessori", CodIva = "22", PrezzoNettoForn = 1.5, PrezzoNetto1 = 12.3, PrezzoIvato1 = 15.0, GestMagazzino = 1 });
        // Article 1 has 10 loaded and 2 unloaded, giving the stock of 8 the import test expects;
        // article 2 holds 5.
        Table("TArticoliMagazz",
            new { IDArticolo = 1, Magazz = "Principale", QtaCaricata = 10, QtaScaricata = 2, QtaImpegnata = 0 },
            new { IDArticolo = 2, Magazz = "Principale", QtaCaricata = 5, QtaScaricata = 0, QtaImpegnata = 0 });
        // The receipt is 2 × 10.00 gross = 20.00, split into 16.39 net and 3.61 VAT; header, row
        // and VAT row carry matching amounts.
        Table("TDocTestate", new { IDDoc = 1, TipoDoc = "B", Num = 7, Data = "2025-03-10", IDAnagr = 1, Magazz = "Principale", TotNetto = 16.39, TotIva = 3.61, TotDoc = 20.0, Pagamento = "Contanti" });
        Table("TDocRighe", new { IDDoc = 1, IDDocRiga = 1, IDArticoloScaricato = 1, CodArticolo = "COV01", Desc = "Cover trasparente", Qta = 2, PrezzoNetto = 8.2, PrezzoIvato = 10.0, CodIva = "22", ImportoNettoRiga = 16.39, ImportoIvatoRiga = 20.0, MovMagazz = 1 });
        Table("TDocIva", new { IDDoc = 1, CodIva = "22", ImportoNetto = 16.39, Iva = 3.61 });
        // Returns the folder it was given so the call can go straight into DumpReader.Read.
        return folder;
    }
}
