/*
 * Packs a SQLite database, its attachment files and an optional key file into one zip with a JSON
 * manifest, and restores such a zip into an empty folder. Create takes a VACUUM INTO snapshot in a
 * temporary work folder, copies each attachment beside it, rewrites the snapshot's stored paths to
 * relative form, then records a size, hash and table row counts for every file before zipping.
 * RestoreToEmpty checks each zip entry against that manifest, extracts and re-hashes it, verifies
 * the database and its counts, then turns relative attachment paths back into absolute ones. Both
 * use Counts and Hash, so their outputs compare directly.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using BelviNex.Core.Logic;
using Microsoft.Data.Sqlite;

namespace BelviNex.Data.Infrastructure;

public static class BackupBundle
{
    /// <summary>
    /// One archived file: a path relative to the archive root with forward slashes, its byte length
    /// and its lowercase hex SHA-256 from Hash.
    /// </summary>
    public sealed record Entry(string Path, long Size, string Sha256);

    /// <summary>
    /// Format is always 1 when written by Create and is the only value RestoreToEmpty accepts;
    /// TableCounts holds the row count of each non-internal table in the snapshot.
    /// </summary>
    public sealed record Manifest(int Format, string CreatedAt, bool KeyPresent,
        bool MachineBoundKey, IReadOnlyList<Entry> Files,
        IReadOnlyDictionary<string, long> TableCounts);

    public sealed record Verification(string Directory, int Files, int Tables,
        bool KeyPresent, bool MachineBoundKey);

    /// <summary>
    /// Returns the path of the finished zip; at is stored unchanged as CreatedAt.
    /// </summary>
    public static string Create(SqliteDatabase database, string outputDirectory, string at)
    {
        Directory.CreateDirectory(outputDirectory);
        // The UTC second plus 8 hex characters of a new GUID keeps the names of two backups
        // started in the same second apart.
        var id = "elravia-" + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + "-"
            + Guid.NewGuid().ToString("N")[..8];
        var work = Path.Combine(outputDirectory, id + ".work");
        Directory.CreateDirectory(work);
        var zip = Path.Combine(outputDirectory, id + ".zip");
        try
        {
            var snapshot = Path.Combine(work, "elravia.db");
            // Copies the live database into a consistent standalone file; single quotes are
            // doubled because the path sits inside a SQL string literal.
            database.Read(c => c.Execute($"VACUUM INTO '{snapshot.Replace("'", "''")}'"));
            var entries = new List<Entry>();
            // With pooling off, disposing the connection closes the snapshot file, which the zip
            // step and the deletion of the work folder rely on.
            var canonical = new SqliteConnectionStringBuilder
            {
                DataSource = snapshot,
                Pooling = false
            }.ToString();
            using (var src = new SqliteConnection(canonical))
            {
                src.Open();
                foreach (var a in src.Query<AttachmentFile>(
                             "SELECT id,stored_path,sha256 FROM attachments"))
                {
                    // A missing attachment aborts the whole backup, and the finally block discards
                    // the partial work folder.
                    if (!File.Exists(a.StoredPath))
                        throw new ValidationException("Backup incompleto: manca l'allegato " + a.Id);
                    var rel = "attachments/" + a.Id + ".bin";
                    var target = Path.Combine(work, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(a.StoredPath, target);
                    // Hashing the copy rather than the source checks the bytes actually archived;
                    // a blank stored hash skips the comparison.
                    var copiedHash = Hash(target);
                    if (!string.IsNullOrWhiteSpace(a.Sha256)
                        && !string.Equals(a.Sha256, copiedHash, StringComparison.OrdinalIgnoreCase))
                        throw new ValidationException("Allegato modificato durante il backup: " + a.Id);
                    // Only the snapshot is changed, and the relative form attachments/{id}.bin is
                    // exactly what RestoreToEmpty demands.
                    src.Execute("UPDATE attachments SET stored_path=@rel WHERE id=@Id",
                        new { rel, a.Id });
                }
            }
            var keyPath = database.Options.SecretsKeyPath;
            var keyPresent = keyPath != null && File.Exists(keyPath);
            var machineBound = false;
            if (keyPresent)
            {
                File.Copy(keyPath!, Path.Combine(work, "secrets.key"));
                // The flag is set when the key file text contains this marker; here it is only
                // recorded in the manifest.
                machineBound = File.ReadAllText(keyPath!).Contains("dpapi:", StringComparison.Ordinal);
            }
            var readOnly = new SqliteConnectionStringBuilder
            {
                DataSource = snapshot,
                Pooling = false,
                Mode = SqliteOpenMode.ReadOnly
            }.ToString();
            using (var read = new SqliteConnection(readOnly))
            {
                read.Open();
                // Rows in repair_secrets with no key file to include would leave encrypted data
                // unusable after restore, so the backup is refused.
                if (!keyPresent && read.ExecuteScalar<long>(
                        "SELECT COUNT(*) FROM repair_secrets") > 0)
                    throw new ValidationException(
                        "Backup rifiutato: dati cifrati presenti ma chiave di recupero assente.");
                // Enumeration runs after all copies but before manifest.json exists, so the
                // manifest lists the snapshot, attachments and key but not itself.
                foreach (var f in Directory.EnumerateFiles(work, "*", SearchOption.AllDirectories))
                    entries.Add(new Entry(
                        Path.GetRelativePath(work, f).Replace('\\', '/'),
                        new FileInfo(f).Length, Hash(f)));
                var counts = Counts(read);
                var manifest = new Manifest(1, at, keyPresent, machineBound, entries, counts);
                File.WriteAllText(Path.Combine(work, "manifest.json"),
                    JsonSerializer.Serialize(manifest));
            }
            // Writing to .tmp and then moving means a file under the final .zip name is always
            // complete; entries sit at the root, where RestoreToEmpty looks for them.
            ZipFile.CreateFromDirectory(work, zip + ".tmp", CompressionLevel.Optimal, false);
            File.Move(zip + ".tmp", zip);
            return zip;
        }
        finally
        {
            // Runs on success as well, so the work folder never outlives the call; the .tmp is
            // only left over when zipping or moving failed.
            if (Directory.Exists(work)) Directory.Delete(work, true);
            if (File.Exists(zip + ".tmp")) File.Delete(zip + ".tmp");
        }
    }

    /// <summary>
    /// The destination must be missing or empty; on any failure it is deleted, even if it existed
    /// empty beforehand.
    /// </summary>
    public static Verification RestoreToEmpty(string archive, string destination)
    {
        // The restore-backup subcommand runs without a SqliteDatabase, which is what otherwise
        // sets up the column mapping (stored_path to StoredPath) read below.
        SqliteDatabase.ConfigureDapper();
        // A normalised full path makes the containment prefix check below reliable.
        destination = Path.GetFullPath(destination);
        if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any())
            throw new ValidationException(
                "Il ripristino richiede una cartella vuota: i dati esistenti non vengono sovrascritti.");
        Directory.CreateDirectory(destination);
        try
        {
            using var z = ZipFile.OpenRead(archive);
            var manEntry = z.GetEntry("manifest.json")
                ?? throw new ValidationException("Manifest backup assente.");
            if (manEntry.Length > 10_000_000) throw new ValidationException("Manifest troppo grande.");
            using var manStream = manEntry.Open();
            var manifest = JsonSerializer.Deserialize<Manifest>(manStream)
                ?? throw new ValidationException("Manifest non valido.");
            if (manifest.Format != 1 || manifest.Files.Count > 100_000)
                throw new ValidationException("Formato backup non supportato.");
            // Paths are keyed case-insensitively, so two manifest paths differing only in case
            // make ToDictionary throw and the restore fail.
            var expected = manifest.Files.ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);
            if (!expected.ContainsKey("elravia.db"))
                throw new ValidationException("Database assente dal manifest.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in z.Entries)
            {
                if (e.FullName == "manifest.json") continue;
                // Each entry must be listed, occur once, use forward slashes, not start at the
                // root and contain no . or .. segment.
                if (!expected.TryGetValue(e.FullName, out var meta) || !seen.Add(e.FullName)
                    || e.FullName.Contains('\\')
                    || e.FullName.StartsWith('/')
                    || e.FullName.Split('/').Any(x => x is ".." or "."))
                    throw new ValidationException("Percorso backup non valido o duplicato.");
                var target = Path.GetFullPath(Path.Combine(destination, e.FullName));
                // The extracted file must fall strictly inside the destination, match the manifest
                // size and stay within 8,589,934,592 bytes (8 × 1024³).
                if (!target.StartsWith(destination + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)
                    || e.Length != meta.Size || e.Length > 8_589_934_592L)
                    throw new ValidationException("Voce backup non valida.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwrite is off, so extracting onto an existing file fails.
                e.ExtractToFile(target, false);
                if (!string.Equals(Hash(target), meta.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new ValidationException("Integrità backup non valida: " + e.FullName);
            }
            // Every manifest file must have been found in the zip.
            if (seen.Count != expected.Count)
                throw new ValidationException("Backup incompleto.");
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(destination, "elravia.db"),
                Pooling = false
            };
            using var conn = new SqliteConnection(csb.ToString());
            conn.Open();
            if (conn.ExecuteScalar<string>("PRAGMA integrity_check") != "ok")
                throw new ValidationException("Database non integro.");
            var counts = Counts(conn);
            // Each table counted at backup time must exist with the same row count; extra tables
            // in the restored database are not rejected.
            if (manifest.TableCounts.Any(x => !counts.TryGetValue(x.Key, out var c) || c != x.Value))
                throw new ValidationException("Conteggi di ripristino non coerenti.");
            foreach (var a in conn.Query<AttachmentFile>(
                         "SELECT id,stored_path,sha256 FROM attachments"))
            {
                // Only relative paths in the exact form Create writes, and present in the
                // manifest, are accepted before being made absolute under the destination.
                if (a.StoredPath != "attachments/" + a.Id + ".bin" || !expected.ContainsKey(a.StoredPath))
                    throw new ValidationException("Riferimento allegato non valido.");
                conn.Execute("UPDATE attachments SET stored_path=@path WHERE id=@Id",
                    new { path = Path.Combine(destination, a.StoredPath), a.Id });
            }
            // Files counts extracted entries, excluding manifest.json.
            return new Verification(destination, seen.Count, manifest.TableCounts.Count,
                manifest.KeyPresent, manifest.MachineBoundKey);
        }
        catch
        {
            // The destination was created above, so it exists here whatever step failed.
            Directory.Delete(destination, true);
            throw;
        }
    }

    /// <summary>
    /// Lists tables from sqlite_master, skipping internal sqlite_ ones, and counts each; double
    /// quotes in a name are doubled so it stays a quoted identifier.
    /// </summary>
    private static Dictionary<string, long> Counts(SqliteConnection c) =>
        c.Query<string>("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'")
            .ToDictionary(x => x, x => c.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM \"" + x.Replace("\"", "\"\"") + "\""));

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex, although every comparison of these hashes ignores case.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private sealed class AttachmentFile
    {
        public long Id { get; set; }
        public string StoredPath { get; set; } = "";
        public string? Sha256 { get; set; }
    }
}
