/*
 * Provides the release tooling for the desktop package: building and signing a release manifest
 * for an MSI, verifying a manifest's signature and optionally the MSI against it, and generating a
 * P-256 ECDSA signing key pair. Run dispatches on the command name, and each subcommand parses its
 * arguments with the shared Options helper. Any exception becomes a one-line error on stderr with
 * exit code 2, while a failed verification returns 1. The trusted-keys JSON that KeyGen and the
 * manifest command write is a string array of public PEMs, which is the format Verify appends as
 * extra keys.
 */
using System.Globalization;
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Server.Infrastructure;

/// <summary>
/// Utilità di firma e verifica del pacchetto desktop.
/// </summary>
public static class ReleaseCommand
{
    public static int Run(string command, string[] args)
    {
        try
        {
            return command switch
            {
                "release-manifest" => Manifest(args),
                "release-verify" => Verify(args),
                "release-keygen" => KeyGen(args),
                _ => throw new ArgumentException("Comando sconosciuto.")
            };
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("ERRORE: " + error.Message);
            return 2;
        }
    }

    /// <summary>
    /// Parses "--name value" pairs into a case-insensitive map, with a repeated option overwriting
    /// the earlier one. A flag followed by another "--" token, or at the end, gets "true", and
    /// tokens not starting with "--" are skipped. For example,
    /// ["--msi","a.msi","--x","--out","r.json"] gives msi=a.msi, x=true, out=r.json. A value
    /// beginning with "--" therefore cannot be passed.
    /// </summary>
    private static Dictionary<string, string> Options(string[] args)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
            if (args[i].StartsWith("--", StringComparison.Ordinal))
                result[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "true";
        return result;
    }

    private static int Manifest(string[] args)
    {
        var options = Options(args);
        var msi = options.GetValueOrDefault("msi") ?? throw new ArgumentException("--msi mancante");
        if (!File.Exists(msi)) throw new FileNotFoundException("MSI non trovato", msi);
        var version = options.GetValueOrDefault("version") ?? throw new ArgumentException("--version mancante");
        if (!ReleaseSigning.IsValidVersion(version)) throw new ArgumentException("Versione non valida (a.b.c[.d]).");
        // A readable --notes-file takes precedence. If that file does not exist, --notes is used,
        // and otherwise the notes are empty.
        var notes = options.TryGetValue("notes-file", out var notesFile) && File.Exists(notesFile)
            ? File.ReadAllText(notesFile) : options.GetValueOrDefault("notes") ?? "";

        // The signature argument starts as null; ReleaseSigning.Sign returns the manifest with its
        // signature filled in. A non-numeric --schema makes int.Parse throw, which Run reports as
        // exit code 2.
        var manifest = new ReleaseManifest("elravia-release/1", "BELVINEX Desktop", version,
            options.GetValueOrDefault("channel") ?? "stable", DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            options.GetValueOrDefault("commit") ?? "", notes,
            new ReleasePackageInfo(Path.GetFileName(msi), new FileInfo(msi).Length, ReleaseSigning.Sha256File(msi)),
            new ReleaseCompatibility(
                options.GetValueOrDefault("min-server") ?? "0.1.0",
                options.GetValueOrDefault("min-client") ?? "0.1.0",
                int.Parse(options.GetValueOrDefault("schema") ?? "0", CultureInfo.InvariantCulture),
                options.GetValueOrDefault("min-gateway") ?? "0.6.3",
                options.GetValueOrDefault("min-extension") ?? "1.15.0"),
            null);

        var key = options.GetValueOrDefault("key") ?? throw new ArgumentException("--key mancante (file PKCS#8 PEM, env:VARIABILE oppure new)");
        string privatePem;
        // "new" creates a throwaway key for this run only. Its public half is printed by id and
        // can be saved as trusted keys, but the private key is never written out.
        if (key == "new")
        {
            using var fresh = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
            privatePem = fresh.ExportPkcs8PrivateKeyPem();
            var publicPem = fresh.ExportSubjectPublicKeyInfoPem();
            if (options.TryGetValue("trusted-keys-out", out var trustedOut))
                File.WriteAllText(trustedOut, JsonSerializer.Serialize(new[] { publicPem }, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine("Chiave EFFIMERA generata (solo collaudo): id " + ReleaseSigning.KeyId(publicPem));
        }
        else
        {
            // An env: value may hold the PEM on one line with literal \n sequences, which are
            // turned into real newlines. An unset or empty variable is an error, and anything else
            // is read as a file path.
            privatePem = key.StartsWith("env:", StringComparison.OrdinalIgnoreCase)
                ? (Environment.GetEnvironmentVariable(key[4..]) is { Length: > 0 } value ? value.Replace("\\n", "\n") : throw new ArgumentException("Variabile " + key[4..] + " vuota."))
                : File.ReadAllText(key);
        }
        manifest = ReleaseSigning.Sign(manifest, privatePem);

        var outPath = options.GetValueOrDefault("out") ?? "release.json";
        File.WriteAllText(outPath, ReleaseSigning.Serialize(manifest));
        Console.WriteLine($"Manifest firmato: {outPath} — versione {manifest.Version}, {manifest.Package.SizeBytes} byte, sha256 {manifest.Package.Sha256}, chiave {manifest.Signature.KeyId}");
        return 0;
    }

    private static int Verify(string[] args)
    {
        var options = Options(args);
        var manifestPath = options.GetValueOrDefault("manifest") ?? "release.json";
        var manifest = ReleaseSigning.Parse(File.ReadAllText(manifestPath)) ?? throw new ArgumentException("Manifest non leggibile.");
        // Trusted keys are loaded from the folder of the --trusted-keys file when given, otherwise
        // from the application folder.
        var trusted = ReleaseSigning.TrustedKeys(options.TryGetValue("trusted-keys", out var trustedPath)
            ? Path.GetDirectoryName(Path.GetFullPath(trustedPath))! : AppContext.BaseDirectory);
        // A file named exactly trusted-keys.json is not read here. A file with any other name is
        // parsed as a JSON array of PEM strings and appended to the loaded keys.
        if (options.TryGetValue("trusted-keys", out var explicitKeys) && File.Exists(explicitKeys)
            && Path.GetFileName(explicitKeys) != "trusted-keys.json")
        {
            var extra = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(explicitKeys)) ?? new List<string>();
            trusted = trusted.Concat(extra).ToList();
        }
        var result = ReleaseSigning.Verify(manifest, trusted);
        Console.WriteLine(result.Ok ? "Firma valida (chiave " + result.KeyId + ")" : "Firma NON valida: " + result.Error);
        if (!result.Ok) return 1;

        if (options.TryGetValue("msi", out var msi))
        {
            var sha = ReleaseSigning.Sha256File(msi);
            var size = new FileInfo(msi).Length;
            // The MSI matches only if both the hex SHA-256, compared without regard to case, and
            // the byte size equal the manifest's values.
            var match = string.Equals(sha, manifest.Package.Sha256, StringComparison.OrdinalIgnoreCase) && size == manifest.Package.SizeBytes;
            Console.WriteLine(match ? $"Pacchetto corrispondente ({size} byte)" : $"Pacchetto NON corrispondente: sha256 {sha} / {size} byte, attesi {manifest.Package.Sha256} / {manifest.Package.SizeBytes}");
            if (!match) return 1;
        }
        return 0;
    }

    private static int KeyGen(string[] args)
    {
        var options = Options(args);
        // KeyGen writes the private PEM to disk and the public PEM, as a one-element JSON array,
        // to --trusted-keys-out when that option is given. It also prints the public key so it can
        // be embedded.
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var privatePem = key.ExportPkcs8PrivateKeyPem();
        var publicPem = key.ExportSubjectPublicKeyInfoPem();
        var outPath = options.GetValueOrDefault("out") ?? "elravia-release-signing-key.pem";
        File.WriteAllText(outPath, privatePem);
        if (options.TryGetValue("trusted-keys-out", out var trustedOut))
            File.WriteAllText(trustedOut, JsonSerializer.Serialize(new[] { publicPem }, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine("Chiave privata scritta in " + outPath + " (da custodire come segreto, mai nel repository). Id chiave: " + ReleaseSigning.KeyId(publicPem));
        Console.WriteLine("Chiave pubblica (da incorporare in ReleaseSigning.ProductionPublicKeyPem o in trusted-keys.json):");
        Console.WriteLine(publicPem);
        return 0;
    }
}
