/*
 * End-to-end tests of the update server over HTTP: signed releases, rollouts to terminals, the
 * server's own update through the Updater, managed installers, the legacy manifest and the release
 * subcommands. One class fixture starts a single server and creates a signing key with the
 * release-keygen subcommand, whose public part lands in the trusted-keys file beside the test
 * binaries. It then pairs a workstation, logs in as admin with the first-access PIN and changes
 * that PIN. The tests build and sign packages with release-manifest, import them as multipart
 * uploads, pair and approve terminals, and read the update overview. All tests share one server
 * and database, so each one imports its own release version and names its terminals differently.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Server.Services;
using BelviNex.Updater;
using Microsoft.Data.Sqlite;

namespace BelviNex.Server.Tests;

/// <summary>
/// One server whose data folder lies under $ELRAVIA_PROGRAMDATA/BELVINEX (where the Updater accepts
/// packages), with the legacy client manifest setting, and a release key made by release-keygen and
/// trusted through trusted-keys.json beside the program (server and Updater share the test folder).
/// </summary>
public sealed class UpdateJobsFixture : IAsyncLifetime
{
    /// <summary>
    /// A single host serves every test in the class, and its Environment entries must be set before
    /// StartAsync for the server to start with them.
    /// </summary>
    public ServerHost Server { get; } = new();
    /// <summary>
    /// InitializeAsync sets this session, and RestartAsync replaces it because a stopped server
    /// needs a new login.
    /// </summary>
    public Api Admin { get; private set; } = null!;
    public string ProgramData => Path.Combine(Server.DataDirectory, "programdata");
    /// <summary>
    /// The server data folder, which holds the imported packages under updates/&lt;version&gt; and
    /// the elravia.db database; the server-update test reads both directly.
    /// </summary>
    public string Data => Path.Combine(ProgramData, "BELVINEX", "server");
    /// <summary>
    /// Subcommands run with this as their working directory, so the relative key.pem written by
    /// keygen and read by release-manifest resolves here.
    /// </summary>
    public string Work => Path.Combine(Server.DataDirectory, "work");
    /// <summary>
    /// The file exists only once Job5 writes it, but the server is pointed at it before start.
    /// </summary>
    public string LegacyManifest => Path.Combine(Work, "client-update.json");
    /// <summary>
    /// The server, the Updater and ReleaseSigning.TrustedKeys(AppContext.BaseDirectory) all read
    /// this one file, and DisposeAsync removes it.
    /// </summary>
    public static string TrustedKeys => Path.Combine(AppContext.BaseDirectory, "trusted-keys.json");

    public async Task InitializeAsync()
    {
        // Work must exist before release-keygen runs inside it.
        Directory.CreateDirectory(Work);
        // Keygen writes the private key to Work/key.pem, which every Release call reuses, and the
        // matching public key to TrustedKeys.
        Assert.Equal(0, Run(["release-keygen", "--out", "key.pem", "--trusted-keys-out", TrustedKeys]).Code);
        // The double underscore is the .NET configuration separator for nested sections, so both
        // settings reach the server's configuration section.
        Server.Environment["ELRAVIA_Elravia__DataDirectory"] = Data;
        Server.Environment["ELRAVIA_Elravia__ClientUpdateManifestPath"] = LegacyManifest;
        await Server.StartAsync();
        // Pairing yields the terminal token that the login needs.
        var token = await Server.PairAsync("test-admin-pc");
        // The first-access file contains one line starting "PIN iniziale:". Single throws unless
        // exactly one such line exists, and the text after the first colon is trimmed, so "PIN
        // iniziale: 123456" gives "123456".
        var pin = File.ReadAllLines(Path.Combine(Data, "PRIMO-ACCESSO.txt")).Single(l => l.StartsWith("PIN iniziale:")).Split(':')[1].Trim();
        Admin = await Server.LoginAsync(token, "gverdi", pin);
        // The new PIN is ServerHost.AdminPin, which RestartAsync uses to log in again.
        await Admin.PostAsync("api/v1/auth/change-pin", new { currentPin = pin, newPin = ServerHost.AdminPin });
    }

    public async Task DisposeAsync()
    {
        // The shared trusted-keys file is removed before the server shuts down.
        File.Delete(TrustedKeys);
        await Server.DisposeAsync();
    }

    /// <summary>Runs the server program with a subcommand, in <see cref="Work"/>.</summary>
    public (int Code, string Output) Run(string[] args) => ServerHost.RunCommandAsync(Work, args).GetAwaiter().GetResult();

    /// <summary>A package and its manifest signed with release-manifest and the fixture key.</summary>
    public (string Manifest, string Package) Release(string version, byte[]? bytes = null)
    {
        // Each version gets its own folder under Work, so package and release.json of different
        // versions never overwrite each other.
        var dir = Directory.CreateDirectory(Path.Combine(Work, version)).FullName;
        var package = Path.Combine(dir, $"BelviNex-{version}.msi");
        // By default the package is 4096 random bytes, so every release has a different SHA-256.
        File.WriteAllBytes(package, bytes ?? RandomNumberGenerator.GetBytes(4096));
        var manifest = Path.Combine(dir, "release.json");
        // key.pem is relative and resolves in Work. The manifest records version, notes "Note
        // <version>" and the package hash, signed with that key.
        var run = Run(["release-manifest", "--msi", package, "--version", version, "--key", "key.pem", "--notes", "Note " + version, "--out", manifest]);
        // The subcommand output becomes the failure message.
        Assert.True(run.Code == 0, run.Output);
        return (manifest, package);
    }

    /// <summary>The multipart import as UpdatesViewModel.ImportFromFiles sends it.</summary>
    public async Task<HttpResponseMessage> ImportAsync(string manifest, string package)
    {
        // The form has two parts, named manifest and package. The package part keeps the .msi file
        // name, and the manifest part is always sent as release.json.
        using var form = new MultipartFormDataContent();
        var m = new ByteArrayContent(File.ReadAllBytes(manifest));
        m.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        form.Add(m, "manifest", "release.json");
        var p = new ByteArrayContent(File.ReadAllBytes(package));
        p.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(p, "package", Path.GetFileName(package));
        // The raw response is returned so refusal tests can check status and body; the caller
        // disposes it.
        return await Admin.Http.PostAsync("api/v1/updates/releases/import", form);
    }

    public async Task<UpdateReleaseDto> ImportOkAsync(string version)
    {
        var (manifest, package) = Release(version);
        using var r = await ImportAsync(manifest, package);
        // Import must answer 201 Created; otherwise the response body is shown as the failure
        // message.
        Assert.True(r.StatusCode == HttpStatusCode.Created, await r.Content.ReadAsStringAsync());
        return (await r.Content.ReadFromJsonAsync<UpdateReleaseDto>(ServerHost.Json))!;
    }

    /// <summary>Pairs a new workstation and approves it; returns its API (no session) and id.</summary>
    public async Task<(Api Api, long Id)> TerminalAsync(string name)
    {
        // The third argument is null, so this Api carries only the pairing token and no login
        // session.
        var api = new Api(Server.BaseAddress, await Server.PairAsync(name), null);
        // The pairing status reports the id the server gave the new terminal, which the approve
        // call and rollouts need.
        var id = (await api.GetAsync<JsonElement>("api/v1/pairing/status")).GetProperty("terminalId").GetInt64();
        // The admin approves the terminal under a fixed site code, keeping the given name.
        await Admin.PostAsync($"api/v1/terminals/{id}/approve", new { siteCode = "colli-aminei", name });
        return (api, id);
    }

    /// <summary>
    /// The overview combines releases, rollouts, devices, events and trusted key ids, and most
    /// assertions read it.
    /// </summary>
    public Task<UpdateOverviewDto> OverviewAsync() => Admin.GetAsync<UpdateOverviewDto>("api/v1/updates");

    /// <summary>Stops the server, lets <paramref name="whileStopped"/> act on its files, starts it again.</summary>
    public async Task RestartAsync(Action whileStopped)
    {
        // The terminal token is kept so the admin can log in again after the restart with the
        // changed PIN.
        var token = Admin.TerminalToken!;
        await Server.StopAsync();
        // This runs while the server is down, so it can change the database file directly.
        whileStopped();
        await Server.StartAsync();
        Admin = await Server.LoginAsync(token, "gverdi", ServerHost.AdminPin);
    }
}

/// <summary>
/// All facts share one fixture, and with it one server, database and set of paired terminals.
/// </summary>
public sealed class UpdateJobsTests(UpdateJobsFixture f) : IClassFixture<UpdateJobsFixture>
{
    /// <summary>
    /// The report's fourth positional value is always null; error and installed are null unless
    /// given.
    /// </summary>
    private static UpdateReportRequest Report(string version, string state, int progress, string? error = null, string? installed = null)
        => new(version, state, progress, null!, error!, installed!);

    [Fact]
    public async Task Job1_ImportSignedRelease_ListedVerified_ThenWithdrawnByVersion()
    {
        // A freshly imported signed release is reported as verified.
        var release = await f.ImportOkAsync("1.1.0");
        Assert.Equal(("verified", true), (release.Status, release.Verified));

        var overview = await f.OverviewAsync();
        // The key that signed the release must be one of the keys the server lists as trusted.
        Assert.Contains(release.KeyId, overview.TrustedKeyIds);
        Assert.Equal("verified", overview.Releases.Single(r => r.Version == "1.1.0").Status);
        // The manifest served back must still verify against the same trusted-keys file, so the
        // signature survives storage.
        var manifest = await f.Admin.GetAsync<ReleaseManifest>("api/v1/updates/releases/1.1.0/manifest");
        Assert.True(ReleaseSigning.Verify(manifest, ReleaseSigning.TrustedKeys(AppContext.BaseDirectory)).Ok);

        // A dotted version reaches the signed-release handler, not the managed {id:long} one.
        await f.Admin.PostAsync("api/v1/updates/releases/1.1.0/withdraw");
        // After withdrawal the release stays listed, but with status withdrawn.
        Assert.Equal("withdrawn", (await f.OverviewAsync()).Releases.Single(r => r.Version == "1.1.0").Status);
    }

    [Fact]
    public async Task Import_RefusesBadSignatureAndWrongHash_StoringNothing()
    {
        var (manifest, package) = f.Release("1.1.1");
        // The valid text is kept so the second half of the test can put it back.
        var original = File.ReadAllText(manifest);
        // Only the notes change after signing. The package hash still matches, but the signature
        // no longer does.
        File.WriteAllText(manifest, ReleaseSigning.Serialize(ReleaseSigning.Parse(original)! with { Notes = "Altre note" }));
        using (var r = await f.ImportAsync(manifest, package))
        {
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Contains("firma non corrisponde", await r.Content.ReadAsStringAsync());
        }

        // With the signed manifest restored, flipping the lowest bit of byte 100 keeps the
        // signature valid while the package's SHA-256 changes.
        File.WriteAllText(manifest, original);
        var bytes = File.ReadAllBytes(package);
        bytes[100] ^= 1;
        File.WriteAllBytes(package, bytes);
        using (var r = await f.ImportAsync(manifest, package))
        {
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Contains("Impronta SHA-256", await r.Content.ReadAsStringAsync());
        }

        // Neither refusal may leave a listed release.
        Assert.DoesNotContain((await f.OverviewAsync()).Releases, r => r.Version == "1.1.1");
        // Directory.GetFiles throws on a missing folder, so the server must have created
        // updates/1.1.1 and then left it empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(f.Data, "updates", "1.1.1")));
    }

    [Fact]
    public async Task Job2_RolloutToTerminals_DownloadWithRanges_Reports_AdvanceDeferCancelStop()
    {
        await f.ImportOkAsync("1.2.0");
        var (pilot, pilotId) = await f.TerminalAsync("Cassa pilota");
        var (other, _) = await f.TerminalAsync("Cassa 2");
        var (third, _) = await f.TerminalAsync("Cassa 3");
        // A progressive rollout with a pilot terminal starts in pilot state, so only the pilot has
        // a target and the other terminals see none.
        var rollout = await f.Admin.PostAsync<UpdateRolloutDto>("api/v1/updates/assign", new UpdateAssignRequest("1.2.0", "progressive", null, pilotId, false));
        Assert.Equal("pilot", rollout.State);
        Assert.Null((await other.GetAsync<UpdateAssignmentDto>("api/v1/updates/assignment")).Target);

        // The pilot's UpdateAgent: assignment, signed manifest, package (then resumed from an offset).
        var got = await pilot.GetAsync<UpdateAssignmentDto>("api/v1/updates/assignment");
        Assert.Equal(("1.2.0", "assigned"), (got.Target.ReleaseVersion, got.Target.State));
        Assert.True(ReleaseSigning.Verify(got.Manifest, ReleaseSigning.TrustedKeys(AppContext.BaseDirectory)).Ok);
        // The full download must hash, as lowercase hex, to the SHA-256 in the signed manifest.
        var bytes = await pilot.Http.GetByteArrayAsync(got.PackagePath);
        Assert.Equal(got.Manifest.Package.Sha256, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        // An open-ended range starting at 1000 must give 206 Partial Content with exactly the
        // bytes from offset 1000 to the end.
        using (var ranged = new HttpRequestMessage(HttpMethod.Get, got.PackagePath) { Headers = { Range = new RangeHeaderValue(1000, null) } })
        using (var r = await pilot.Http.SendAsync(ranged))
        {
            Assert.Equal(HttpStatusCode.PartialContent, r.StatusCode);
            Assert.Equal(bytes[1000..], await r.Content.ReadAsByteArrayAsync());
        }
        // Each reported state comes back as the target's new state, in the order the agent goes
        // through them.
        foreach (var state in new[] { "downloading", "downloaded", "verified", "installing" })
            Assert.Equal(state, (await pilot.PostAsync<UpdateTargetDto>("api/v1/updates/report", Report("1.2.0", state, 100))).State);
        // The installed report also carries the installed version, 1.2.0.
        Assert.Equal("installed", (await pilot.PostAsync<UpdateTargetDto>("api/v1/updates/report", Report("1.2.0", "installed", 100, installed: "1.2.0"))).State);

        // After the pilot installs, advancing without the server moves the rollout to rolling with
        // one installed terminal and assigns the release to the remaining terminals.
        rollout = await f.Admin.PostAsync<UpdateRolloutDto>($"api/v1/updates/rollouts/{rollout.Id}/advance?includeServer=false");
        Assert.Equal(("rolling", 1), (rollout.State, rollout.Installed));
        var target = (await other.GetAsync<UpdateAssignmentDto>("api/v1/updates/assignment")).Target;
        Assert.Equal("assigned", target.State);

        await f.Admin.PostAsync($"api/v1/updates/targets/{target.Id}/defer?minutes=60");
        target = (await other.GetAsync<UpdateAssignmentDto>("api/v1/updates/assignment")).Target;
        Assert.Equal("deferred", target.State);
        // The deferral is 60 minutes, and checking for more than 55 minutes from now leaves room
        // for time spent between the calls.
        Assert.True(Iso.TryParse(target.DeferredUntil, out var until) && until > DateTimeOffset.UtcNow.AddMinutes(55));

        await f.Admin.PostAsync($"api/v1/updates/targets/{target.Id}/cancel");
        Assert.Null((await other.GetAsync<UpdateAssignmentDto>("api/v1/updates/assignment")).Target);
        // Once the target is cancelled, a progress report for it is refused with 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, await other.StatusAsync(HttpMethod.Post, "api/v1/updates/report", Report("1.2.0", "downloading", 10)));

        // Stopping cancels what is still open (every other approved terminal got the release).
        Assert.Equal("assigned", (await third.GetAsync<UpdateAssignmentDto>("api/v1/updates/assignment")).Target.State);
        await f.Admin.PostAsync($"api/v1/updates/rollouts/{rollout.Id}/stop");
        // Stop cancels the third terminal's target, which was still only assigned.
        Assert.Null((await third.GetAsync<UpdateAssignmentDto>("api/v1/updates/assignment")).Target);
        // After stopping, the rollout shows state stopped and zero pending targets.
        Assert.Equal(("stopped", 0), (await f.OverviewAsync()).Rollouts.Where(r => r.Id == rollout.Id).Select(r => (r.State, r.Pending)).Single());
    }

    [Fact]
    public async Task Rollout_OpenTargetOfAnEarlierRolloutCountsForTheNewOne()
    {
        await f.ImportOkAsync("1.5.0");
        var (pilot, pilotId) = await f.TerminalAsync("Cassa riassegnata");
        // A single rollout first gives the pilot an open target for 1.5.0.
        var first = await f.Admin.PostAsync<UpdateRolloutDto>("api/v1/updates/assign", new UpdateAssignRequest("1.5.0", "single", pilotId, null, false));
        // A progressive rollout of the same version then names the same terminal as pilot, while
        // that terminal still has the open target from the first.
        var second = await f.Admin.PostAsync<UpdateRolloutDto>("api/v1/updates/assign", new UpdateAssignRequest("1.5.0", "progressive", null, pilotId, false));
        foreach (var state in new[] { "downloading", "downloaded", "verified", "installing" })
            await pilot.PostAsync<UpdateTargetDto>("api/v1/updates/report", Report("1.5.0", state, 100));
        await pilot.PostAsync<UpdateTargetDto>("api/v1/updates/report", Report("1.5.0", "installed", 100, installed: "1.5.0"));

        var states = (await f.OverviewAsync()).Rollouts.ToDictionary(r => r.Id, r => r.State);
        // One installed report settles both rollouts: the single one is done and the progressive
        // one reaches pilot_ok.
        Assert.Equal(("done", "pilot_ok"), (states[first.Id], states[second.Id]));
    }

    [Fact]
    public async Task TerminalReportingFailure_ClosesTargetAndRolloutAsFailed()
    {
        await f.ImportOkAsync("1.4.0");
        var (terminal, id) = await f.TerminalAsync("Cassa guasta");
        // This single rollout has only this terminal as its target.
        var rollout = await f.Admin.PostAsync<UpdateRolloutDto>("api/v1/updates/assign", new UpdateAssignRequest("1.4.0", "single", id, null, false));

        // As UpdateAgent.FailAsync reports a package whose hash differs from the signed one.
        var failed = await terminal.PostAsync<UpdateTargetDto>("api/v1/updates/report", Report("1.4.0", "failed", 40, "Impronta SHA-256 diversa", "1.0.0"));
        Assert.Equal(("failed", "Impronta SHA-256 diversa"), (failed.State, failed.Error));

        // A failed target is closed, so the terminal has nothing assigned anymore.
        Assert.Null((await terminal.GetAsync<UpdateAssignmentDto>("api/v1/updates/assignment")).Target);
        var overview = await f.OverviewAsync();
        // With its only target failed, the rollout is done, with one failure and no installs.
        Assert.Equal(("done", 1, 0), overview.Rollouts.Where(r => r.Id == rollout.Id).Select(r => (r.State, r.Failed, r.Installed)).Single());
        Assert.Contains(overview.Events, e => e.TerminalId == id && e.Kind == "failed");
    }

    [Fact]
    public async Task Job3_ServerOwnUpdate_AgentVerifies_UpdaterInstallsWithStandIn_RestartSettles()
    {
        await f.ImportOkAsync("1.3.0");
        // A null terminal with IncludeServer true makes the server itself the one target.
        await f.Admin.PostAsync<UpdateRolloutDto>("api/v1/updates/assign", new UpdateAssignRequest("1.3.0", "single", null, null, IncludeServer: true));

        // The agent re-verifies signature and hash, then asks whether the Windows service
        // BelviNexUpdater runs: this machine has none, so the target fails there, as the code says.
        var check = await f.Admin.PostAsync<JsonElement>("api/v1/updates/server/check");
        // Signature and hash checks pass, but the check step reports failed.
        Assert.Equal("failed", check.GetProperty("result").GetString());
        var overview = await f.OverviewAsync();
        // The server device's error names the Updater service.
        Assert.Contains("BELVINEX Updater", overview.Devices.Single(d => d.Kind == "server").Current.Error);
        // A verified event is recorded for 1.3.0, because verification comes before the service
        // check.
        Assert.Contains(overview.Events, e => e.ReleaseVersion == "1.3.0" && e.Kind == "verified");

        // The request the agent hands over where the service runs (its own UpdatePaths), then the
        // Updater's --once pass in process: its paths, the keys beside the program, msiexec from PATH.
        var package = Path.Combine(f.Data, "updates", "1.3.0", "BelviNex-1.3.0.msi");
        var standInLog = Path.Combine(f.Work, "msiexec-args.txt");
        // The current PATH is saved so the finally block can restore it.
        var path = Environment.GetEnvironmentVariable("PATH");
        // These environment variables apply to the whole test process. They set the Updater's
        // program-data root, put the stubs/msiexec folder first on PATH, and name the file that
        // receives the msiexec arguments.
        Environment.SetEnvironmentVariable("ELRAVIA_PROGRAMDATA", f.ProgramData);
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/msiexec")) + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("MSIEXEC_STANDIN_LOG", standInLog);
        IReadOnlyList<UpdaterResult> results;
        try
        {
            // The request lists version, the release.json beside the package, the package, kind
            // "server", a timestamp and the current version 1.0.0.
            UpdatePaths.WriteRequest(new UpdaterRequest("1.3.0", Path.Combine(Path.GetDirectoryName(package)!, "release.json"), package, "server", Iso.Now(new SystemClock()), null!, null!, "1.0.0"));
            // UpdaterPaths.Default() is built after the program-data variable is set, so it
            // resolves under the fixture folder. The logger ignores every message.
            var core = new UpdaterCore(UpdaterPaths.Default(), "1.0.0", ReleaseSigning.TrustedKeys(AppContext.BaseDirectory), UpdaterCore.RunMsiexecAsync, _ => { });
            // One pass processes the pending request.
            results = await core.ProcessOnceAsync(CancellationToken.None);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ELRAVIA_PROGRAMDATA", null);
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("MSIEXEC_STANDIN_LOG", null);
        }
        // Exactly one request was handled, and it must report success with exit code 0.
        var result = Assert.Single(results);
        Assert.Equal((true, 0), (result.Success, result.ExitCode));
        Assert.Equal(["/i", package], File.ReadAllLines(standInLog)[1..3]);
        // The Updater records its result in a file named after the version.
        Assert.True(File.Exists(Path.Combine(f.ProgramData, "BELVINEX", "updater", "results", "1.3.0.json")));

        // A handoff leaves the target "installing" (set in the database here, as this machine stops at
        // the service check); the next start settles it against the running version. The stand-in
        // replaced nothing, so the server is still 1.0.0 and records the update as not done.
        await f.RestartAsync(() =>
        {
            // Pooling=False means disposing the connection really closes the database file before
            // the server starts again.
            using var db = new SqliteConnection($"Data Source={Path.Combine(f.Data, "elravia.db")};Pooling=False");
            db.Open();
            using var set = db.CreateCommand();
            set.CommandText = "UPDATE signed_update_targets SET state = 'installing' WHERE terminal_id IS NULL AND release_version = '1.3.0'";
            // Only the server's target has a null terminal id, so exactly one row must change.
            Assert.Equal(1, set.ExecuteNonQuery());
        });
        var server = (await f.OverviewAsync()).Devices.Single(d => d.Kind == "server").Current;
        // At start the server compares the running version with the release, and because 1.0.0 is
        // not 1.3.0 it marks the target failed.
        Assert.Equal(("failed", "1.0.0"), (server.State, server.InstalledVersion));
        Assert.Contains("riavviato con la versione 1.0.0, attesa 1.3.0", server.Error);
    }

    [Fact]
    public async Task Job4_ManagedInstaller_UploadAssignDownloadWithdraw()
    {
        var (terminal, id) = await f.TerminalAsync("Cassa gestita");
        // The package is a fixed eight-byte head followed by 2048 random bytes, and its SHA-256
        // goes with the upload.
        byte[] msi = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, .. RandomNumberGenerator.GetBytes(2048)];
        var sha = Convert.ToHexStringLower(SHA256.HashData(msi));
        using var body = new ByteArrayContent(msi) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } };
        // The upload is a PUT of the raw bytes. Version, hash, minimum server version and
        // URL-escaped notes are query parameters.
        using var put = await f.Admin.Http.PutAsync($"api/v1/updates/releases?version=2.0.0&sha256={sha}&minimumServerVersion=0.1.0&notes={Uri.EscapeDataString("Nuova cassa")}", body);
        Assert.True(put.IsSuccessStatusCode, await put.Content.ReadAsStringAsync());
        var release = (await put.Content.ReadFromJsonAsync<ManagedUpdateReleaseDto>(ServerHost.Json))!;

        // The managed release is assigned to this terminal alone, with "client".
        await f.Admin.PostAsync($"api/v1/updates/releases/{release.Id}/assign", new UpdateRolloutRequest([id], "client"));
        var assigned = await terminal.GetAsync<ClientUpdateManifest>("api/v1/updates/assigned");
        // The terminal's assigned manifest must carry the uploaded version, hash and release id.
        Assert.Equal(("2.0.0", sha, release.Id), (assigned.Version, assigned.Sha256, assigned.ReleaseId));
        // Downloading from the manifest URL must return exactly the uploaded bytes.
        Assert.Equal(msi, await terminal.Http.GetByteArrayAsync(assigned.Url));
        // A managed report returns 204 No Content, while the signed report returns the updated
        // target.
        Assert.Equal(HttpStatusCode.NoContent, await terminal.StatusAsync(HttpMethod.Post, "api/v1/updates/report", new ManagedUpdateReportRequest(release.Id, "downloading", null!, "Download automatico dal client.")));
        Assert.Equal("downloading", (await f.Admin.GetAsync<ManagedUpdateTargetDto[]>("api/v1/updates/targets")).Single(t => t.TerminalId == id).State);

        // A numeric id reaches the managed withdraw.
        await f.Admin.PostAsync($"api/v1/updates/releases/{release.Id}/withdraw");
        // After withdrawal the terminal's manifest has no URL, and the old download URL answers
        // 403 Forbidden.
        Assert.Null((await terminal.GetAsync<ClientUpdateManifest>("api/v1/updates/assigned")).Url);
        Assert.Equal(HttpStatusCode.Forbidden, await terminal.StatusAsync(HttpMethod.Get, assigned.Url));
    }

    [Fact]
    public async Task Job5_LegacyClientManifest_FromConfiguredFile()
    {
        var (terminal, _) = await f.TerminalAsync("Cassa vecchia");
        // The hash is 64 'a' characters, a well-formed hex length.
        var manifest = new ClientUpdateManifest("1.9.0", "api/v1/updates/packages/7", new string('a', 64), "Legacy", "0.1.0", true);
        // The file is written only now, after startup, at the path configured before the server
        // started.
        File.WriteAllText(f.LegacyManifest, JsonSerializer.Serialize(manifest, ServerHost.Json));
        // Record equality compares every field, so the manifest must come back unchanged.
        Assert.Equal(manifest, await terminal.GetAsync<ClientUpdateManifest>("api/v1/updates/client"));
    }

    [Fact]
    public void ReleaseSubcommands_KeygenManifestVerify_RefuseTampering()
    {
        // The cli folder has its own key and trusted-keys file, so the fixture's keys stay
        // untouched.
        var dir = Directory.CreateDirectory(Path.Combine(f.Work, "cli")).FullName;
        string P(string name) => Path.Combine(dir, name);
        Assert.Equal(0, f.Run(["release-keygen", "--out", P("k.pem"), "--trusted-keys-out", P("trusted-keys.json")]).Code);
        File.WriteAllBytes(P("app.msi"), RandomNumberGenerator.GetBytes(512));
        Assert.Equal(0, f.Run(["release-manifest", "--msi", P("app.msi"), "--version", "3.0.0", "--key", P("k.pem"), "--out", P("release.json")]).Code);
        // The same verify arguments run three times: on the intact pair, on a changed manifest and
        // on a changed package.
        string[] verify = ["release-verify", "--manifest", P("release.json"), "--trusted-keys", P("trusted-keys.json"), "--msi", P("app.msi")];
        Assert.Equal(0, f.Run(verify).Code);

        var signed = File.ReadAllText(P("release.json"));
        // Changing the version after signing must make verify exit with 1 and print "Firma NON
        // valida".
        File.WriteAllText(P("release.json"), ReleaseSigning.Serialize(ReleaseSigning.Parse(signed)! with { Version = "3.0.1" }));
        var tampered = f.Run(verify);
        Assert.Equal(1, tampered.Code);
        Assert.Contains("Firma NON valida", tampered.Output);

        // With the signed manifest restored, new random bytes in app.msi keep the signature valid
        // but break the hash.
        File.WriteAllText(P("release.json"), signed);
        File.WriteAllBytes(P("app.msi"), RandomNumberGenerator.GetBytes(512));
        var wrongPackage = f.Run(verify);
        Assert.Equal(1, wrongPackage.Code);
        Assert.Contains("Pacchetto NON corrispondente", wrongPackage.Output);
    }
}
