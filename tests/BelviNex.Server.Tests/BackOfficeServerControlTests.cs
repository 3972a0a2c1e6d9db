/*
 * Takes one server through a full backup cycle and then restarts it. First it stores company
 * settings and attaches a payment document, so that the backup has known content. It then makes a
 * backup through the admin API, checks that the backup is listed and verified, and runs the
 * restore-backup subcommand on it. It reads the restored SQLite database directly to check that
 * content. Last, it asks for a restart and waits for the process to exit, so the class owns its
 * ServerHost instead of sharing a fixture.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BelviNex.Server.Tests;

/// <summary>
/// Backups and server control from SettingsViewModel on a server of their own (the restart ends
/// it), and the restore-backup subcommand run on a backup that server made.
/// </summary>
public sealed class BackOfficeServerControlTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets a fresh host through
    /// InitializeAsync and DisposeAsync. The restart at the end can stop that host without
    /// affecting other classes.
    /// </summary>
    private readonly ServerHost _server = new();
    public Task InitializeAsync() => _server.InitializeAsync();
    public Task DisposeAsync() => _server.DisposeAsync();

    private sealed record Backup(string Path, long Size);
    private sealed record BackupInfo(string Name, long Size, string CreatedAt);
    private sealed record Verification(string Directory, int Files, int Tables, bool KeyPresent, bool MachineBoundKey);
    private sealed record ControlResult(int ActiveSessions, int ConnectedClients, string Action, string ScheduledAt);

    /// <summary>
    /// Runs a server subcommand as its own process and returns its exit code and output. Null is
    /// passed as the first argument of RunCommandAsync.
    /// </summary>
    private static Task<(int Code, string Output)> ServerCommand(params string[] args) => ServerHost.RunCommandAsync(null, args);

    [Fact]
    public async Task Backup_MadeListedVerifiedRestored_ThenRestartExitsWithConsoleCode()
    {
        var admin = _server.Admin;
        using (var put = await admin.Http.PutAsync("api/v1/settings/company", new StringContent("""{"name":"Belvi Backup Srl"}""", Encoding.UTF8, "application/json")))
            Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
        // A payment document goes into the backup with the database (AdminViewModel.AttachPaymentDocument).
        var payment = await admin.PostAsync<JsonElement>("api/v1/admin/payments", new BelviNex.Core.Contracts.AdminPaymentUpsertRequest("f24", "F24 marzo", null!, 45000, "2030-03-16", "nessuna", null!, null!, null));
        var document = Encoding.UTF8.GetBytes("%PDF-1.4 quietanza F24");
        using (var upload = await admin.Http.PutAsync($"api/v1/attachments?refType=admin_payment&refId={payment.GetProperty("id").GetInt64()}&fileName=f24.pdf", new ByteArrayContent(document)))
            Assert.Equal(HttpStatusCode.Created, upload.StatusCode);
        var backup = await admin.SendAsync<Backup>(HttpMethod.Post, "api/v1/server/backup");
        var name = Path.GetFileName(backup.Path);
        // The size reported for the backup must equal the length of the file on disk.
        Assert.Equal(new FileInfo(backup.Path).Length, backup.Size);
        Assert.Contains(await admin.GetAsync<List<BackupInfo>>("api/v1/server/backups"), x => x.Name == name && x.Size == backup.Size);
        var verified = await admin.SendAsync<Verification>(HttpMethod.Post, $"api/v1/server/backups/{name}/verify");
        // The test expects at least 3 files, more than 40 tables and a key present. The whole
        // record is the failure message, so a failure shows every field.
        Assert.True(verified.Files >= 3 && verified.Tables > 40 && verified.KeyPresent, verified.ToString());
        Assert.NotNull((await admin.GetAsync<BelviNex.Core.Contracts.ServerStatusDto>("api/v1/diagnostics/status")).LastBackupAt);

        // The restore target is a fresh folder under the running server's data directory.
        var target = Path.Combine(_server.DataDirectory, "restore-cli");
        var (code, output) = await ServerCommand("restore-backup", backup.Path, target);
        Assert.True(code == 0, output);
        Assert.Contains("Ripristino verificato", output);
        // ReadOnly keeps the check from changing the restored file. Pooling=False makes disposing
        // the connection release the file instead of leaving it in the pool.
        using (var db = new SqliteConnection($"Data Source={Path.Combine(target, "elravia.db")};Mode=ReadOnly;Pooling=False"))
        {
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = "SELECT value_json FROM settings WHERE key='company'";
            Assert.Contains("Belvi Backup Srl", (string)command.ExecuteScalar()!);
            command.CommandText = "SELECT stored_path FROM attachments";
            // The restored attachments row holds a path, and the file at that path must hold
            // exactly the bytes uploaded earlier.
            Assert.Equal(document, File.ReadAllBytes((string)command.ExecuteScalar()!));
        }
        // A second restore into the now-filled target is expected to fail with exit code 1. A
        // backup path that does not exist also gives 1, and a call with no target argument gives
        // 2.
        Assert.Equal(1, (await ServerCommand("restore-backup", backup.Path, target)).Code);
        Assert.Equal(1, (await ServerCommand("restore-backup", backup.Path + ".missing", Path.Combine(_server.DataDirectory, "restore-2"))).Code);
        Assert.Equal(2, (await ServerCommand("restore-backup", backup.Path)).Code);

        var plan = await admin.SendAsync<ControlResult>(HttpMethod.Post, "api/v1/server/restart");
        Assert.Equal("restart", plan.Action);
        // After the restart request the host process is expected to exit within 30 seconds with
        // code 3.
        Assert.Equal(3, await _server.WaitForExitAsync(TimeSpan.FromSeconds(30)));
    }
}
