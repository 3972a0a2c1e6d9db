namespace BelviNex.Core.Logic;

using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelviNex.Core.Contracts;

/// <summary>Firma e verifica dei manifest di release.
/// La chiave PRIVATA non sta qui: chi verifica conosce una o piu' chiavi PUBBLICHE fidate,
/// e una firma non verificabile e' un rifiuto, non un'eccezione.</summary>
public static class ReleaseSigning
{
    public const string SchemaId = "elravia-release/1";
    public const string Algorithm = "ECDSA-P256-SHA256";

    /// <summary>Chiave PUBBLICA della release di produzione, committata nel codice. Le release
    /// non firmate da una chiave fidata vengono RIFIUTATE: un server compromesso non puo'
    /// piazzare aggiornamenti arbitrari nei terminali installati.</summary>
    public const string ProductionPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEytTsD2EOT0lU2BA1l0RiTeI6kL0u\r\n" +
        "D3WhUVD2UQ7wM25MHuInyNAiTx6W6JC5StFzRZd3WDghRmGqvEW/08/spA==\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>Opzioni di serializzazione del manifest: convenzioni web, JSON indentato.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>Testo firmato: i campi del manifest in ordine fisso, separati da '\n'.</summary>
    public static string Statement(ReleaseManifest m)
    {
        // L'ordine e la presenza dei campi è parte del contratto di firma:
        // modificarli invalida tutte le firme pubblicate in precedenza.
        var parts = new[]
        {
            m.Schema, m.Product, m.Version, m.Channel, m.PublishedAt, m.Commit,
            m.Notes.Replace("\r\n", "\n"),
            m.Package.FileName, m.Package.SizeBytes.ToString(CultureInfo.InvariantCulture),
            m.Package.Sha256.ToLowerInvariant(),
            m.Compatibility.MinServerVersion, m.Compatibility.MinClientVersion,
            m.Compatibility.SchemaVersion.ToString(CultureInfo.InvariantCulture),
            m.Compatibility.MinGatewayVersion ?? "",
            m.Compatibility.MinExtensionVersion ?? "",
        };
        // Fields are joined with '\n' and Notes has CRLF normalised to LF, so the signed bytes
        // stay the same whichever line endings the notes are stored with. A field containing '\n'
        // could move text between positions.
        return string.Join('\n', parts);
    }

    /// <summary>Identificativo stabile di una chiave: prime 16 cifre esadecimali della
    /// SHA-256 dello SPKI. Legare la chiave al manifest permette di ruotare le chiavi
    /// di firma senza rompere gli aggiornamenti di chi si fida di entrambe.</summary>
    public static string KeyId(string publicKeyPem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(publicKeyPem);
        // Taking 16 hex characters keeps 64 bits of the hash. The id is derived from the SPKI, so
        // the same key gives the same id regardless of PEM formatting.
        return Convert.ToHexString(SHA256.HashData(ecdsa.ExportSubjectPublicKeyInfo())).ToLowerInvariant()[..16];
    }

    /// <summary>Firma un manifest con la chiave PRIVATA PEM. Restituisce una COPIA col
    /// blocco di firma.</summary>
    public static ReleaseManifest Sign(ReleaseManifest manifest, string privateKeyPem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem);
        // A 256-bit size check lets only P-256-sized keys through, which matches the declared
        // ECDSA-P256-SHA256 algorithm.
        if (ecdsa.KeySize != 256)
            throw new InvalidOperationException("La chiave di firma deve essere ECDSA P-256.");
        var publicPem = ecdsa.ExportSubjectPublicKeyInfoPem();
        // The Signature block is cleared before building the statement. Statement does not include
        // it, and the returned copy carries only the new signature.
        var unsigned = manifest with { Signature = null };
        var data = Encoding.UTF8.GetBytes(Statement(unsigned));
        var value = Convert.ToBase64String(ecdsa.SignData(data, HashAlgorithmName.SHA256));
        return unsigned with
        {
            Signature = new ReleaseSignature(Algorithm, KeyId(publicPem), value),
        };
    }

    /// <summary>Esito della verifica: <c>KeyId</c> e' la chiave fidata che ha esaminato la
    /// firma, null se nessuna chiave fidata corrispondeva o il manifest e' stato scartato prima.</summary>
    public sealed record VerifyResult(bool Ok, string? KeyId, string? Error);

    /// <summary>Verifica il blocco di firma di un manifest contro le chiavi fidate.</summary>
    public static VerifyResult Verify(ReleaseManifest manifest, IEnumerable<string> trustedPublicKeysPem)
    {
        if (manifest.Schema != SchemaId)
            return new VerifyResult(false, null, $"Schema del manifest non riconosciuto ({manifest.Schema}).");
        if (manifest.Signature is not { } sig)
            return new VerifyResult(false, null, "Manifest privo di firma.");
        if (sig.Algorithm != Algorithm)
            return new VerifyResult(false, null, $"Algoritmo di firma non supportato ({sig.Algorithm}).");
        if (!IsValidVersion(manifest.Version))
            return new VerifyResult(false, null, $"Versione non valida ({manifest.Version}).");
        // All these checks run before any cryptography, so a malformed manifest is rejected
        // without touching the keys. The Sha256 digits may be upper case, since Statement
        // lowercases them.
        if (manifest.Package.Sha256.Length != 64 || !manifest.Package.Sha256.All(Uri.IsHexDigit))
            return new VerifyResult(false, null, "Impronta SHA-256 del pacchetto non valida.");
        if (manifest.Package.SizeBytes <= 0)
            return new VerifyResult(false, null, "Dimensione del pacchetto non valida.");
        // The package name must be a bare .msi name: separators, drive colons and ".." are all
        // rejected so the file cannot land outside the target folder.
        if (manifest.Package.FileName.Length == 0
            || manifest.Package.FileName.IndexOfAny(['\\', '/', ':']) >= 0
            || manifest.Package.FileName.Contains("..", StringComparison.Ordinal)
            || !manifest.Package.FileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            return new VerifyResult(false, null, "Nome del pacchetto non valido (serve un file .msi senza percorso).");

        byte[] signature;
        try { signature = Convert.FromBase64String(sig.Value); }
        catch (FormatException) { return new VerifyResult(false, null, "Firma non decodificabile."); }
        var data = Encoding.UTF8.GetBytes(Statement(manifest with { Signature = null }));

        // This collects the ids of every trusted key examined, used only in the error message when
        // no key matches.
        string? tried = null;
        foreach (var pem in trustedPublicKeysPem.Where(static k => !string.IsNullOrWhiteSpace(k)))
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(pem);
                var keyId = KeyId(pem);
                tried = tried is null ? keyId : tried + ", " + keyId;
                // Only the key whose id matches sig.KeyId verifies the signature. A mismatch stops
                // at that key instead of trying the others.
                if (keyId != sig.KeyId) continue;
                return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256)
                    ? new VerifyResult(true, keyId, null)
                    : new VerifyResult(false, keyId, "La firma non corrisponde al contenuto del manifest: pacchetto alterato o chiave diversa.");
            }
            catch (CryptographicException) { /* PEM fidato malformato: non blocca le altre chiavi */ }
        }
        // This is reached when no trusted key has the claimed id, or when every trusted PEM failed
        // to import.
        return new VerifyResult(false, null, $"Chiave di firma {sig.KeyId} non fra quelle fidate ({tried ?? "nessuna"}).");
    }

    /// <summary>Versione in forma 1.2.3[.4]: almeno tre componenti numeriche.</summary>
    public static bool IsValidVersion(string version)
        => Version.TryParse(version, out var v) && v.Major >= 0
           && v.Minor >= 0 && v.Build >= 0;

    /// <summary>Confronto fra versioni normalizzate con <see cref="Normalize"/>:
    /// negativo se <paramref name="a"/> precede <paramref name="b"/>. Pre-release
    /// e build metadata non influiscono sul confronto.</summary>
    public static int Compare(string a, string b)
        => Normalize(a).CompareTo(Normalize(b));

    /// <summary><paramref name="candidate"/> strettamente più recente di
    /// <paramref name="current"/>.</summary>
    public static bool IsNewer(string candidate, string current)
        => Compare(candidate, current) > 0;

    /// <summary>Normalizzazione di una stringa di versione alla forma numerica
    /// `major.minor.build.revision` di <see cref="System.Version"/>:
    /// pre-release e build metadata vengono scartati e le componenti
    /// assenti valgono 0 (`1.0` diventa `1.0.0.0`); una versione illeggibile vale `0.0.0.0`.</summary>
    public static Version Normalize(string version)
    {
        // Anything after '-' or '+' is dropped, so "1.2.3-beta" and "1.2.3" compare as equal.
        var core = version.Split('-')[0].Split('+')[0].Trim();
        if (!Version.TryParse(core, out var v)) return new Version(0, 0, 0, 0);
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }

    /// <summary>Serializzazione di lavoro per i file coinvolti negli aggiornamenti.</summary>
    public static string Serialize(ReleaseManifest manifest) => JsonSerializer.Serialize(manifest, Json);

    /// <summary>Deserializza un manifest leggendo un documento JSON;
    /// restituisce <see langword="null"/> se il documento non è JSON valido.</summary>
    /// <param name="json">Documento JSON del manifest da leggere.</param>
    /// <returns>Il manifest deserializzato oppure <see langword="null"/> se non valido.</returns>
    public static ReleaseManifest? Parse(string json)
    {
        try { return JsonSerializer.Deserialize<ReleaseManifest>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>Chiavi fidate: quella di produzione committata + le chiavi pubbliche PEM
    /// elencate in <c>trusted-keys.json</c> nella cartella indicata, se presente.</summary>
    public static IReadOnlyList<string> TrustedKeys(string? directory)
    {
        // The production key always comes first and cannot be removed by the file. Keys on disk
        // can only add to the trusted set.
        var keys = new List<string> { ProductionPublicKeyPem };
        if (directory is null) return keys;
        var path = Path.Combine(directory, "trusted-keys.json");
        if (!File.Exists(path)) return keys;
        try
        {
            // Entries are filtered only by containing the PEM header; malformed keys are skipped
            // later in Verify. An I/O error while reading is not caught here.
            var disk = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
            if (disk is not null) keys.AddRange(disk.Where(static k => k.Contains("BEGIN PUBLIC KEY", StringComparison.Ordinal)));
        }
        catch (JsonException) { /* file illeggibile: vale la chiave di produzione */ }
        return keys;
    }

    /// <summary>SHA-256 del file, minuscolo esadecimale: la stessa forma riportata
    /// nel manifest.</summary>
    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex matches the form Statement signs, so the hash can be compared directly
        // with the manifest value.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
