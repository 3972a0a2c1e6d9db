/*
 * Applies queued update requests. Each pass takes an exclusive lock file, walks the request
 * folder, parses each request, checks it against a signed manifest and the package on disk, runs
 * the injected installer and writes a JSON result per version before deleting the request. The
 * installer, logging and relaunch are delegates, so queue handling and validation run without a
 * real installation. Malformed requests are moved aside, while files that cannot be read yet stay
 * for a later pass.
 */
using System.Diagnostics;
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Updater;

/// <summary>
/// Logica del servizio di aggiornamento: validazione della richiesta e applicazione di msiexec.
/// È isolata dal servizio vero e proprio e dal processo in sé, cosi che sia possibile controllarne la sicurezza senza avviare processi di installazione.
/// </summary>
public sealed class UpdaterCore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; the same options read
    /// requests and write indented results.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Ri-avvio del programma nella sessione dell'utente che lo ha richiesto. Iniettato per tenere questa classe testabile,
    /// il ri-avvio reale vive in <see cref="UpdaterService"/>.
    /// </summary>
    public Action<UpdaterRequest>? Relaunch { get; set; }

    /// <summary>
    /// Chiavi accettate, rilette a ogni validazione; se assente valgono quelle passate al costruttore.
    /// </summary>
    public Func<IReadOnlyList<string>>? TrustedKeysProvider { get; set; }

    private readonly UpdaterPaths _paths;
    private readonly string _installedVersion;
    private readonly IReadOnlyList<string> _trustedKeys;
    /// <summary>
    /// Called with package path, msiexec log path, version and token; returns an exit code and a
    /// short text, as RunMsiexecAsync does.
    /// </summary>
    private readonly Func<string, string, string, CancellationToken, Task<(int ExitCode, string Log)>> _runInstaller;
    private readonly Action<string> _log;

    public UpdaterCore(UpdaterPaths paths, string installedVersion, IReadOnlyList<string> trustedKeys, Func<string, string, string, CancellationToken, Task<(int, string)>> runInstaller, Action<string> log)
    {
        _paths = paths;
        _installedVersion = installedVersion;
        _trustedKeys = trustedKeys;
        _runInstaller = runInstaller;
        _log = log;
    }

    /// <summary>
    /// Elabora le richieste presenti nella cartella.
    /// </summary>
    public async Task<IReadOnlyList<UpdaterResult>> ProcessOnceAsync(CancellationToken ct)
    {
        var results = new List<UpdaterResult>();
        Directory.CreateDirectory(_paths.Requests);
        Directory.CreateDirectory(_paths.Results);
        Directory.CreateDirectory(_paths.Logs);

        using FileStream? installationLock = TryAcquireInstallationLock();
        // When the lock file cannot be opened exclusively, the pass returns no results and leaves
        // every request file where it is.
        if (installationLock is null)
        {
            _log($"Un'installazione in corso (msiexec di un'altra richiesta): salto la scansione, la coda è preservata. Primo file: {Directory.EnumerateFiles(_paths.Requests).FirstOrDefault()}");
            return Array.Empty<UpdaterResult>();
        }

        foreach (string file in Directory.EnumerateFiles(_paths.Requests))
        {
            ct.ThrowIfCancellationRequested();
            _log($"Richiesta trovata: {Path.GetFileName(file)}");
            // Read returns null both for requests it moved to the rejected folder and for files it
            // could not read yet; only the latter remain queued.
            UpdaterRequest? request = Read(file, out bool deferred);
            if (request is null)
            {
                continue;
            }

            // The package stays open with write and delete denied from validation until msiexec
            // has finished, so the file that is checked is the file that is installed.
            using FileStream? packageLock = TryLockPackage(request.PackagePath);
            // Validate runs first, so its specific reason wins; a request that passes validation
            // but whose package could not be locked is still refused.
            string? error = Validate(request) ?? (packageLock is null ? "pacchetto non accessibile" : null);
            if (error is not null)
            {
                _log($"Richiesta {request.Version} respinta: {error}");
                // Rejections carry exit code -1 and empty log path and installed version; if the
                // request file cannot be deleted it is seen again on the next pass.
                results.Add(new UpdaterResult(request.Version, false, -1, $"Richiesta non valida: {error}", Now(), "", ""));
                WriteResult(results[^1]);
                try
                {
                    File.Delete(file);
                }
                catch (IOException ex)
                {
                    _log($"Non posso cancellare la richiesta respinta: {ex.Message}");
                }

                continue;
            }

            // The installer delegate's exceptions become -2, apart from msiexec's own codes, -1
            // for rejections and -3 for the timeout.
            int exitCode;
            string text;
            try
            {
                (exitCode, text) = await _runInstaller(request.PackagePath, LogPath(request.Version), request.Version, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves without writing a result or deleting the request, so the
                // request is processed again on a later pass.
                throw;
            }
            catch (Exception ex)
            {
                (exitCode, text) = (-2, ex.GetType().Name + ": " + ex.Message);
            }

            // Windows Installer codes: 0 is success, 3010 success with a restart required, 1641
            // success with a restart started; any other code, including -2 and -3, is a failure.
            bool success = exitCode is 0 or 3010 or 1641;
            string summary = exitCode switch
            {
                0 => $"Aggiornamento {request.Version} completato",
                3010 or 1641 => $"Aggiornamento {request.Version} completato, riavvio ammesso",
                _ => $"msiexec ha concluso con codice {exitCode}"
            };
            _log($"{request.Version}: {summary} ({text})");
            // The result carries this service's own version, not the requested one. It is written
            // before the request is deleted, so a reader always finds one or the other.
            results.Add(new UpdaterResult(request.Version, success, exitCode, summary, Now(), LogPath(request.Version), _installedVersion));
            WriteResult(results[^1]);

            // Relaunch happens only after a successful install that names a program, and after the
            // result is written; its failure is only logged.
            if (success && request.RelaunchExe is not null)
            {
                try
                {
                    Relaunch?.Invoke(request);
                }
                catch (Exception ex)
                {
                    _log($"Riavvio della sessione utente non riuscito: {ex.Message} (aggiornamento comunque completato)");
                }
            }

            try
            {
                File.Delete(file);
            }
            catch (IOException ex)
            {
                _log($"Non posso cancellare la richiesta elaborata ({Path.GetFileName(file)}): {ex.Message}");
            }
        }

        return results;
    }

    /// <summary>
    /// Serializza l'accesso alla coda delle richieste di aggiornamento: mentre msiexec è in corso nessun'altra installazione parte in parallelo.
    /// </summary>
    private FileStream? TryAcquireInstallationLock()
    {
        // With default paths the lock is updater\installation.lock, beside the requests folder.
        // FileShare.None makes a second open fail with IOException, and the using in
        // ProcessOnceAsync holds it until the whole pass, installers included, ends.
        string lockFile = Path.Combine(Path.GetDirectoryName(_paths.Requests)!, "installation.lock");
        try
        {
            return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Verifica la richiesta prima di installare: versione, percorsi, firma del manifest, nome, dimensione e impronta del pacchetto.
    /// </summary>
    public string? Validate(UpdaterRequest request)
    {
        // Cheap checks come first; the signature is verified before the manifest's file name, size
        // and hash are relied on, and size is compared before hashing so a wrong-sized package is
        // refused without reading it all.
        if (!ReleaseSigning.IsValidVersion(request.Version))
            return "versione non valida";
        if (!IsInsideAllowedRoots(request.PackagePath) || !IsInsideAllowedRoots(request.ManifestPath))
            return "percorsi fuori dalla cartella dati di BELVINEX";
        if (!File.Exists(request.PackagePath)) return "pacchetto non trovato: " + request.PackagePath;
        if (!File.Exists(request.ManifestPath)) return "manifest non trovato: " + request.ManifestPath;

        ReleaseManifest? manifest = ReleaseSigning.Parse(File.ReadAllText(request.ManifestPath));
        if (manifest is null) return "manifest non leggibile";
        // A correctly signed manifest only backs the version it names.
        if (manifest.Version != request.Version) return "il manifest descrive la versione " + manifest.Version + ", richiesta " + request.Version;

        // The provider is called on every validation, so key changes apply without a restart; when
        // it is unset or returns null, the constructor keys are used.
        ReleaseSigning.VerifyResult verification = ReleaseSigning.Verify(manifest, TrustedKeysProvider?.Invoke() ?? _trustedKeys);
        if (!verification.Ok) return "manifest non autentico: " + verification.Error;
        if (!string.Equals(Path.GetFileName(request.PackagePath), manifest.Package.FileName, StringComparison.OrdinalIgnoreCase))
            return "nome del pacchetto diverso dal manifest";

        var info = new FileInfo(request.PackagePath);
        if (info.Length != manifest.Package.SizeBytes)
            return $"dimensione del pacchetto {info.Length} byte, attesi {manifest.Package.SizeBytes}";
        if (!string.Equals(ReleaseSigning.Sha256File(request.PackagePath), manifest.Package.Sha256, StringComparison.OrdinalIgnoreCase))
            return "impronta SHA-256 del pacchetto diversa da quella firmata";
        // With no ProgramRoot, as in the non-Windows defaults, every relaunch target is refused.
        if (request.RelaunchExe is not null && !IsInsideProgramFolder(request.RelaunchExe))
            return "programma da riavviare fuori dalla cartella di installazione";
        return null;
    }

    private FileStream? TryLockPackage(string path)
    {
        // Paths outside the allowed roots are never opened. FileShare.Read admits other readers,
        // while writes, renames and deletes are refused until the stream is disposed.
        if (!IsInsideAllowedRoots(path)) return null;
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private bool IsInsideAllowedRoots(string path)
    {
        // Relative paths are refused, since GetFullPath would resolve them against the current
        // directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return false;
        string full = Path.GetFullPath(path);
        // GetFullPath resolves ".." first. The appended separator keeps "...\BELVINEX2\x" from
        // matching the root "...\BELVINEX", and the root path itself never matches.
        return _paths.AllowedRoots.Any(root =>
            full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    private bool IsInsideProgramFolder(string exe)
    {
        if (_paths.ProgramRoot is null) return false;
        string full = Path.GetFullPath(exe);
        // Same separator-suffixed prefix test as IsInsideAllowedRoots plus an .exe suffix:
        // C:\Program Files\BELVINEX\app.exe passes, C:\Program Files\BELVINEX.exe does not.
        return full.StartsWith(Path.GetFullPath(_paths.ProgramRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
               full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    private string LogPath(string version) => Path.Combine(_paths.Logs, "msiexec-" + version + ".log");

    /// <summary>
    /// UTC to the second with a literal Z and invariant culture, so timestamps do not depend on the
    /// machine's locale.
    /// </summary>
    private static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Legge una richiesta senza cancellarla: il file potrebbe essere ancora in scrittura da parte dell'utente, e in quel caso va ritentato al prossimo giro.
    /// </summary>
    private UpdaterRequest? Read(string file, out bool deferred)
    {
        deferred = false;
        try
        {
            UpdaterRequest? request;
            try
            {
                request = JsonSerializer.Deserialize<UpdaterRequest>(File.ReadAllText(file), Json);
            }
            catch (JsonException)
            {
                // Malformed JSON would fail on every retry, so it leaves the queue instead of
                // staying.
                RejectUnreadable(file, "JSON non valido");
                return null;
            }
            if (request is null || !ReleaseSigning.IsValidVersion(request.Version))
            {
                RejectUnreadable(file, request is null ? "Richiesta nulla" : "Versione assente o non valida");
                return null;
            }
            return request;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // This catch also covers RejectUnreadable, so a move to the rejected folder that fails
            // with an IO error leaves the file queued and marked deferred.
            deferred = true;
            _log($"Lettura richiesta rinviata: {Path.GetFileName(file)} ({ex.GetType().Name}: {ex.Message}). File conservato; nuovo tentativo al prossimo controllo.");
            return null;
        }
    }

    private void RejectUnreadable(string file, string reason)
    {
        string rejectedDir = Path.Combine(Path.GetDirectoryName(_paths.Requests)!, "rejected");
        Directory.CreateDirectory(rejectedDir);
        // The GUID suffix keeps repeated rejections of one name apart: r.json becomes r.json.<32
        // hex digits>.rejected, with the reason in a .reason.txt beside it.
        string target = Path.Combine(rejectedDir, Path.GetFileName(file) + "." + Guid.NewGuid().ToString("N") + ".rejected");
        File.Move(file, target);
        _log("Richiesta non valida conservata in " + target + ": " + reason);
        File.WriteAllText(target + ".reason.txt", Now() + " " + reason + Environment.NewLine);
    }

    private void WriteResult(UpdaterResult result)
    {
        // Writing a .tmp file and then moving it over the target means a reader sees the previous
        // result or the complete new one, never a partial file; a later result for the same
        // version replaces the earlier one.
        string tmp = Path.Combine(_paths.Results, result.Version + ".json.tmp");
        string final = Path.Combine(_paths.Results, result.Version + ".json");
        File.WriteAllText(tmp, JsonSerializer.Serialize(result, Json));
        File.Move(tmp, final, overwrite: true);
    }

    /// <summary>
    /// Esecuzione reale di msiexec: installazione silenziosa senza riavvio, con log dettagliato e un limite di 40 minuti.
    /// </summary>
    public static async Task<(int ExitCode, string Log)> RunMsiexecAsync(string package, string logPath, string version, CancellationToken stopping)
    {
        var psi = new ProcessStartInfo("msiexec.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = false
        };
        // ArgumentList passes each argument separately, so paths with spaces need no quoting; /qn
        // runs without UI, /norestart and REBOOT=ReallySuppress prevent a restart, and /l*v writes
        // a verbose log to logPath.
        psi.ArgumentList.Add("/i");
        psi.ArgumentList.Add(package);
        psi.ArgumentList.Add("/qn");
        psi.ArgumentList.Add("/norestart");
        psi.ArgumentList.Add("REBOOT=ReallySuppress");
        psi.ArgumentList.Add("/l*v");
        psi.ArgumentList.Add(logPath);
        using Process process = Process.Start(psi) ?? throw new InvalidOperationException("msiexec non avviato");
        // The timer and the stop token are linked and the catch filters tell them apart: a stop is
        // rethrown, while only the timeout kills the msiexec process tree and returns -3.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(40));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, stopping);
        try
        {
            await process.WaitForExitAsync(linked.Token);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                /* il processo è già terminato */
            }

            return (-3, "msiexec non ha terminato entro 40 minuti");
        }

        // A normal exit returns msiexec's own code with empty text; details are in the log file.
        return (process.ExitCode, "");
    }
}
