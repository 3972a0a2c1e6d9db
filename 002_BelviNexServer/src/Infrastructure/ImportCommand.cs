/*
 * Runs a one-off command-line import of a Danea JSONL dump into the server's SQLite database
 * without starting the HTTP host. Run parses the options, checks the dump folder and the date, and
 * opens the database in the data folder. It then applies migrations and makes sure baseline data
 * exists before reading the dump and passing it to DaneaImporter, together with a content hash
 * from DumpSha. It prints the per-kind counts, notes, errors and the sales-total reconciliation,
 * using ToLong and FormatCents for the loosely typed totals. Finally it prepares a handover or
 * writes the first-access PIN file, compacts the database, optionally writes a JSON report, and
 * exits with 2 if the importer recorded errors.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Danea;
using BelviNex.Data.Infrastructure;
using BelviNex.Data.Seed;
using BelviNex.Server.Services;

namespace BelviNex.Server.Infrastructure;

/// <summary>Importazione storica ed una tantum da riga di comando. Non avvia il server HTTP.</summary>
public static class ImportCommand
{
    private const string Help = """
        Uso: BelviNex.Server import-danea --dump <cartella> [opzioni]
          --dump <cartella>          cartella JSONL prodotta da tools/danea/fb_dump.py (schema.json, TArticoli.jsonl, ...)
          --data <cartella>          cartella dati del server (predefinita: %ProgramData%\BELVINEX\server)
          --db <file>                nome o percorso del database (predefinito: elravia.db nella cartella dati)
          --site <codice>            sede delle giacenze (colli-aminei | rione-alto | piazza-fanzago)
          --reference-date <data>    documenti successivi non importati come storico (AAAA-MM-GG)
          --overwrite-stock          le giacenze del dump sostituiscono quelle presenti
          --handover                 prepara il database per la copia su un altro server (PIN amministratore rigenerato lì)
          --report <file.json>       scrive il rapporto di riconciliazione
        """;

    public static int Run(string[] args)
    {
        // Defaults used when an option is absent: database file elravia.db in the data folder,
        // stock site colli-aminei, reference date left null so the report shows "(oggi)".
        string? dump = null, dataDirectory = null, dbName = "elravia.db", siteCode = "colli-aminei";
        string? referenceDate = null, reportPath = null;
        bool overwrite = false, handover = false;
        for (var i = 0; i < args.Length; i++)
        {
            // Next consumes the option's value by advancing the shared loop index, so the loop
            // then skips it: for ["--dump","x"], i goes from 0 to 1 inside Next and the loop's i++
            // ends at 2. A flag given as the last argument throws instead of reading past the end.
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("Valore mancante per " + args[i]);
            switch (args[i])
            {
                case "--dump": dump = Next(); break;
                case "--data": dataDirectory = Next(); break;
                case "--db": dbName = Next(); break;
                case "--site": siteCode = Next(); break;
                case "--reference-date": referenceDate = Next(); break;
                case "--report": reportPath = Next(); break;
                case "--overwrite-stock": overwrite = true; break;
                case "--handover": handover = true; break;
                case "-h": case "--help": Console.WriteLine(Help); return 0;
                // An unknown argument exits with 64, the same code used below for the missing
                // --dump and a badly formatted date. A missing or unrecognisable dump folder exits
                // with 66.
                default: Console.Error.WriteLine("Argomento sconosciuto: " + args[i]); Console.Error.WriteLine(Help); return 64;
            }
        }
        if (dump is null) { Console.Error.WriteLine("Indicare --dump <cartella del dump Danea>."); Console.Error.WriteLine(Help); return 64; }
        // LooksLikeDump only gates the run. The actual parsing happens later in DumpReader.Read,
        // after the database has been opened and migrated.
        if (!DumpReader.LooksLikeDump(dump))
        {
            Console.Error.WriteLine("La cartella " + dump + " non contiene un dump Danea (schema.json e TArticoli.jsonl).");
            return 66;
        }
        if (referenceDate is not null && !Iso.IsBusinessDate(referenceDate)) { Console.Error.WriteLine("La data di riferimento deve essere nel formato AAAA-MM-GG."); return 64; }

        var directory = Path.GetFullPath(string.IsNullOrWhiteSpace(dataDirectory) ? ServerOptions.DefaultDataDirectory() : dataDirectory);
        Directory.CreateDirectory(directory);
        // A rooted --db path is used as given and ignores the data folder. A bare name such as
        // elravia.db is placed inside the resolved data folder.
        var databasePath = Path.IsPathRooted(dbName) ? dbName : Path.Combine(directory, dbName);
        var secretsPath = Path.Combine(directory, "secrets.key");
        var clock = new SystemClock();
        var database = new SqliteDatabase(new DatabaseOptions { Path = databasePath, SecretsKeyPath = secretsPath });

        Console.WriteLine("BELVINEX — importazione Danea");
        Console.WriteLine("  dump:      " + Path.GetFullPath(dump));
        Console.WriteLine("  database:  " + databasePath);
        Console.WriteLine($"  sede:      {siteCode}   data di riferimento: {referenceDate ?? "(oggi)"}   sovrascrivi giacenze: {(overwrite ? "sì" : "no")}   consegna: {(handover ? "sì" : "no")}");

        // Migrations run before the seeder and importer so the tables they write to exist. The
        // list of applied migrations is printed only when it is non-empty.
        var applied = new Migrator(database).Apply();
        if (applied.Count > 0) Console.WriteLine("  migrazioni applicate: " + string.Join(", ", applied));

        var seeder = new Seeder(database, clock);
        // The baseline result is kept because CreatedAdmin, AdminUsername and FirstPin decide,
        // after the import, whether the first-access file is written.
        var baseline = seeder.EnsureBaseline("mario", "Mario Rossi");
        var secretBox = SecretsKey.Load(secretsPath, portable: handover);

        // The stopwatch is never reset, so the second timing printed below is the total of reading
        // plus importing, not the import alone.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var dataset = DumpReader.Read(dump);
        Console.WriteLine($"  letto il dump in {watch.Elapsed.TotalSeconds:0.0} s: {dataset.Customers.Count} anagrafiche, {dataset.Products.Count} articoli, {dataset.Documents.Count} documenti, {dataset.Movements.Count} movimenti");

        var importer = new DaneaImporter(database, clock, secretBox);
        // Trailing separators are trimmed so that a path such as C:\dump\ yields the source name
        // "dump" rather than an empty file name.
        var report = importer.Import(dataset, Path.GetFileName(dump.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            DumpSha(dump), new ImportOptions { SiteCode = siteCode, ReferenceDate = referenceDate, OverwriteStockLevels = overwrite }, Actor.System);
        Console.WriteLine($"  importazione completata in {watch.Elapsed.TotalSeconds:0.0} s");
        // Rows appear only for kinds present in Imported, sorted by kind. GetValueOrDefault shows
        // 0 for a kind missing from Existing, Excluded or SourceCounts.
        foreach (var (kind, count) in report.Imported.OrderBy(k => k.Key))
            Console.WriteLine($"    {kind,-28} importati {count,7}   già presenti {report.Existing.GetValueOrDefault(kind),6}   esclusi {report.Excluded.GetValueOrDefault(kind),6}   origine {report.SourceCounts.GetValueOrDefault(kind),7}");
        foreach (var note in report.Notes) Console.WriteLine("  nota: " + note);
        foreach (var error in report.Errors) Console.Error.WriteLine("  ERRORE: " + error);

        // The totals are printed only when the reconciliation holds both keys. They are compared
        // as longs, so a boxed int 12345 and a long 12345 count as matching.
        if (report.Reconciliation.TryGetValue("salesTotalCentsSource", out var sourceTotal) && report.Reconciliation.TryGetValue("salesTotalCentsImported", out var importedTotal))
            Console.WriteLine($"  totale vendite Danea {FormatCents(sourceTotal)} — importato {FormatCents(importedTotal)} {(Equals(ToLong(sourceTotal), ToLong(importedTotal)) ? "(coincidono)" : "(DIFFERENZA!)")}");

        if (handover)
        {
            // With --handover, PrepareHandover's return value is the count of administrators whose
            // PIN was reset, and no first-access file is written.
            var reset = seeder.PrepareHandover();
            Console.WriteLine($"  consegna: PIN azzerato per {reset} amministratori (rigenerato al primo avvio di destinazione), postazioni e sessioni rimosse, chiave in chiaro da proteggere al primo avvio");
        }
        else if (baseline.CreatedAdmin)
            Console.WriteLine("  creato il primo amministratore «" + baseline.AdminUsername + "»: il PIN iniziale è stato scritto in " + Path.Combine(directory, "PRIMO-ACCESSO.txt"));

        if (!handover && baseline.CreatedAdmin)
            File.WriteAllText(Path.Combine(directory, "PRIMO-ACCESSO.txt"),
                $"BELVINEX Desktop — primo accesso\r\nUtente: {baseline.AdminUsername}\r\nPIN iniziale: {baseline.FirstPin}\r\nAl primo accesso viene richiesto di cambiare il PIN. Cancellare questo file dopo l'uso.\r\n");

        // The WAL checkpoint with TRUNCATE folds pending pages into the main file and empties the
        // log, and VACUUM then rebuilds it. As a result the database file alone holds all data and
        // its size, reported below, reflects the compacted file.
        database.Read(c => { using var command = c.CreateCommand(); command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); VACUUM;"; command.ExecuteNonQuery(); return 0; });

        if (reportPath is not null)
        {
            File.WriteAllText(reportPath, JsonSerializer.Serialize(new
            {
                report.RunId, report.Source, report.ReferenceDate, report.StartedAt, report.FinishedAt,
                SiteCode = siteCode, OverwriteStockLevels = overwrite, Handover = handover, DatabasePath = databasePath,
                DatabaseBytes = new FileInfo(databasePath).Length, report.SourceCounts, report.Imported, report.Existing,
                report.Excluded, report.Errors, report.Notes, report.Reconciliation
            }, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            Console.WriteLine("  rapporto: " + Path.GetFullPath(reportPath));
        }
        // Exit code 2 signals that the importer reported errors. By this point the imported data
        // and any report file have already been written.
        return report.Errors.Count == 0 ? 0 : 2;
    }

    /// <summary>SHA-256 combinato dei file del dump (ordinale del nome), in esadecimale minuscolo.</summary>
    private static string? DumpSha(string dump)
    {
        try
        {
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            // The bytes of every .jsonl file are fed to a single SHA-256 in ordinal name order, so
            // the hash does not depend on directory enumeration order. schema.json is not
            // included.
            foreach (var file in Directory.GetFiles(dump, "*.jsonl").OrderBy(f => f, StringComparer.Ordinal)) hash.AppendData(File.ReadAllBytes(file));
            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Reconciliation values are typed as object and may arrive as boxed numbers or a JsonElement.
    /// Doubles and decimals are truncated toward zero, and any other value gives null.
    /// </summary>
    private static long? ToLong(object? value) => value switch
    {
        long l => l,
        int i => i,
        double d => (long)d,
        decimal m => (long)m,
        JsonElement e when e.TryGetInt64(out var l) => l,
        _ => null
    };

    /// <summary>
    /// Values convertible to a long are formatted as money; any other value is shown as its text,
    /// and null as "—".
    /// </summary>
    private static string FormatCents(object? value) => ToLong(value) is { } cents ? Money.Format(cents) : value?.ToString() ?? "—";
}
