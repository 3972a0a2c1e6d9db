/*
 * Exercises the updater's handling of update requests laid out as the server writes them: each
 * test builds a release folder with a random package and a manifest, optionally signed with a test
 * ECDSA P-256 key, then drops a request file into the requests folder. One test runs the built
 * updater as a separate process with --once and the stubs/msiexec folder first on PATH; the others
 * call UpdaterCore.ProcessOnceAsync with a delegate in place of the installer. Each test checks
 * the per-version result file, and most also check that the request file is removed.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Updater;

namespace BelviNex.Updater.Tests;

/// <summary>
/// Requests as the server's ServerUpdateAgent writes them, for releases signed with a test key.
/// One class, so the tests that set process environment variables never run in parallel.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Walks five folders up from the test output directory to the stubs/msiexec folder.
    /// </summary>
    private static readonly string StandIn = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/msiexec"));
    /// <summary>
    /// A unique folder per test instance; the space in its name makes every package and log path
    /// handed to the installer contain a space.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "belvinex updater-" + Guid.NewGuid().ToString("N"));
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly UpdaterPaths _paths;

    public UpdaterTests()
    {
        // Must be set before UpdaterPaths.Default() so the requests, results and logs folders
        // resolve under this test's folder.
        Environment.SetEnvironmentVariable("ELRAVIA_PROGRAMDATA", _data);
        _paths = UpdaterPaths.Default();
    }

    public void Dispose()
    {
        // Clears the variable before deleting the folder so the next test starts from its own
        // setting.
        Environment.SetEnvironmentVariable("ELRAVIA_PROGRAMDATA", null);
        _key.Dispose();
        Directory.Delete(_data, recursive: true);
    }

    private string PublicKey => _key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Lays out a release like the server (DataDirectory/updates/version) and drops the request
    /// as UpdatePaths.WriteRequest does. Returns the request file.
    /// </summary>
    private string ServerRequest(string version, ECDsa? signer, bool tamper = false)
    {
        // Mirrors the server layout: updates/<version> under the server data folder.
        string dir = Path.Combine(_data, "BELVINEX", "server", "updates", version);
        Directory.CreateDirectory(dir);
        string package = Path.Combine(dir, $"BelviNex Server {version}.msi");
        // 4096 random bytes; the manifest records their length and SHA-256, so any change after
        // that shows up as a hash mismatch.
        byte[] bytes = RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(package, bytes);
        var manifest = new ReleaseManifest(ReleaseSigning.SchemaId, "BELVINEX", version, "stable", "2025-06-01T10:00:00Z", "abc123", "Note",
            new ReleasePackageInfo(Path.GetFileName(package), bytes.Length, ReleaseSigning.Sha256File(package)),
            new ReleaseCompatibility("1.0.0", "1.0.0", 1, null, null), null);
        // Unsigned requests skip this step and keep a manifest with no signature.
        if (signer is not null) manifest = ReleaseSigning.Sign(manifest, signer.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(dir, "release.json"), ReleaseSigning.Serialize(manifest));
        // Tampering flips one bit after the manifest is written, so the signature still matches
        // the manifest but the package hash no longer does.
        if (tamper) { bytes[0] ^= 1; File.WriteAllBytes(package, bytes); }

        var request = new UpdaterRequest(version, Path.Combine(Path.GetDirectoryName(package)!, "release.json"), package, "server", "2025-06-01T10:05:00Z", null, null, "1.0.0");
        Directory.CreateDirectory(_paths.Requests);
        string file = Path.Combine(_paths.Requests, version + "-" + request.RequestedBy + ".json");
        // Writes to a .tmp file and then moves it onto the final name, so the .json name never
        // points at a half-written file.
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(request, UpdaterCore.Json));
        File.Move(file + ".tmp", file, true);
        return file;
    }

    /// <summary>
    /// Reads the result the updater writes as &lt;version&gt;.json in the results folder; it throws
    /// if the file is missing.
    /// </summary>
    private UpdaterResult? ResultFile(string version) =>
        JsonSerializer.Deserialize<UpdaterResult>(File.ReadAllText(Path.Combine(_paths.Results, version + ".json")), UpdaterCore.Json);

    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 1)]
    public void Once_RunsStandInForSignedRelease_AndWritesResult(int installerExit, int updaterExit)
    {
        string request = ServerRequest("1.5.0", _key);
        string standInLog = Path.Combine(_data, "msiexec-args.txt");
        string keys = Path.Combine(AppContext.BaseDirectory, "trusted-keys.json");
        // The key file goes beside the updater assembly so the separate process trusts the test
        // key; the finally block deletes it again.
        File.WriteAllText(keys, JsonSerializer.Serialize(new[] { PublicKey }));
        try
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "BelviNex.Updater.dll"), "--once" }) psi.ArgumentList.Add(a);
            // Puts stubs/msiexec ahead of the inherited PATH for the child; the two
            // MSIEXEC_STANDIN variables give it the argument log file and the exit code to return.
            psi.Environment["PATH"] = StandIn + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            psi.Environment["MSIEXEC_STANDIN_LOG"] = standInLog;
            psi.Environment["MSIEXEC_STANDIN_EXIT"] = installerExit.ToString();
            using Process updater = Process.Start(psi)!;
            // Output is kept only for the failure message if the exit code differs.
            string output = updater.StandardOutput.ReadToEnd() + updater.StandardError.ReadToEnd();
            Assert.True(updater.WaitForExit(60_000));
            // The updater's own exit code follows the installer's: 0 gives 0 and 1 gives 1.
            Assert.True(updaterExit == updater.ExitCode, output);
        }
        finally
        {
            File.Delete(keys);
        }

        string package = Path.Combine(_data, "BELVINEX", "server", "updates", "1.5.0", "BelviNex Server 1.5.0.msi");
        string msiLog = Path.Combine(_paths.Logs, "msiexec-1.5.0.log");
        // The expected installer call: /i the package, quietly (/qn), with no restart, and verbose
        // logging (/l*v) to msiexec-<version>.log in the logs folder.
        Assert.Equal(["msiexec.exe 7", "/i", package, "/qn", "/norestart", "REBOOT=ReallySuppress", "/l*v", msiLog], File.ReadAllLines(standInLog));
        UpdaterResult result = ResultFile("1.5.0")!;
        Assert.Equal(("1.5.0", installerExit == 0, installerExit, msiLog), (result.Version, result.Success, result.ExitCode, result.LogPath));
        // The request file is deleted once it has been handled.
        Assert.False(File.Exists(request));
    }

    [Theory]
    [InlineData("tampered", "impronta SHA-256")]
    [InlineData("unsigned", "Manifest privo di firma")]
    [InlineData("foreign key", "non fra quelle fidate")]
    public async Task Rejects_ReleaseNotMatchingTrustedSignature_WithoutInstalling(string kind, string reason)
    {
        using ECDsa foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // tampered keeps the trusted key but alters the package, unsigned writes no signature, and
        // foreign key signs with a key that is not in the trusted list.
        string request = ServerRequest("1.6.0", kind switch { "unsigned" => null, "foreign key" => foreign, _ => _key }, tamper: kind == "tampered");
        bool installed = false;
        // The installer delegate only sets a flag, so the test can prove nothing was run; the last
        // delegate ignores what it receives.
        var core = new UpdaterCore(_paths, "1.0.0", [PublicKey], (_, _, _, _) => { installed = true; return Task.FromResult((0, "")); }, _ => { });

        UpdaterResult result = Assert.Single(await core.ProcessOnceAsync(CancellationToken.None));

        Assert.False(installed);
        // A rejected release is reported as failed with exit code -1, and its result file equals
        // the returned result by value.
        Assert.Equal((false, -1), (result.Success, result.ExitCode));
        Assert.Contains(reason, result.Message);
        Assert.Equal(result, ResultFile("1.6.0"));
        Assert.False(File.Exists(request));
    }

    /// <summary>
    /// Windows Installer codes: 3010 (success, restart needed) and 1641 (success, restart started)
    /// count as success alongside 0, while 1603 (fatal error) and -2 fail.
    /// </summary>
    [Theory]
    [InlineData(0, true)]
    [InlineData(3010, true)]
    [InlineData(1641, true)]
    [InlineData(1603, false)]
    [InlineData(-2, false)]
    public async Task InstallerExitCode_DecidesSuccess(int exitCode, bool success)
    {
        ServerRequest("1.7.0", _key);
        // The delegate returns the code under test without running anything, so only the mapping
        // from exit code to Success is checked.
        var core = new UpdaterCore(_paths, "1.0.0", [PublicKey], (_, _, _, _) => Task.FromResult((exitCode, "")), _ => { });

        UpdaterResult result = Assert.Single(await core.ProcessOnceAsync(CancellationToken.None));

        Assert.Equal((success, exitCode), (result.Success, result.ExitCode));
        Assert.Equal(result, ResultFile("1.7.0"));
    }
}
