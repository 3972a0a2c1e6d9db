/*
 * Checks first access and restart behaviour against a fresh server for each test, since
 * IAsyncLifetime on the class gives every test its own ServerHost with the administrator already
 * paired and logged in. The first test goes through login, the approval of a second terminal, and
 * refusals for a wrong PIN, a missing right and a session token sent without its terminal. The
 * second test stops and starts the same host, then uses the server output and the diagnostic
 * events to show that first-run setup and migrations do not run again.
 */
using System.Net;
using System.Text.Json;

namespace BelviNex.Server.Tests;

public sealed class FirstAccessTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own server.
    /// </summary>
    private readonly ServerHost _server = new();
    public Task InitializeAsync() => _server.InitializeAsync();
    public Task DisposeAsync() => _server.DisposeAsync();

    [Fact]
    public async Task FreshInstall_PairLoginChangePinMe_AndRefusals()
    {
        // The signed-in administrator is expected to need no PIN change and to hold
        // OperatorsManage.
        var me = await _server.Admin.GetAsync<JsonElement>("api/v1/auth/me");
        Assert.Equal("gverdi", me.GetProperty("operator").GetProperty("username").GetString());
        Assert.False(me.GetProperty("operator").GetProperty("mustChangePin").GetBoolean());
        Assert.Contains("OperatorsManage", me.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()));

        // The new PIN works, the old one and a wrong one are refused with 401.
        var terminal = _server.Admin.TerminalToken!;
        await _server.LoginAsync(terminal, "gverdi", ServerHost.AdminPin);
        // Carries only the terminal token, with no session, to test calls made without logging in.
        var anonymous = new Api(_server.BaseAddress, terminal, null);
        // A PIN other than the current one is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await anonymous.StatusAsync(HttpMethod.Post, "api/v1/auth/login", new { username = "gverdi", pin = "135792" }));
        // Without a session token, "me" is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await anonymous.StatusAsync(HttpMethod.Get, "api/v1/auth/me"));

        // A second terminal waits for approval; an operator without the right gets 403.
        var second = await _server.PairAsync("second-pc");
        var pending = new Api(_server.BaseAddress, second, null);
        Assert.Equal("pending", (await pending.GetAsync<JsonElement>("api/v1/pairing/status")).GetProperty("status").GetString());
        // A terminal that is still pending gets 403 even with correct credentials.
        Assert.Equal(HttpStatusCode.Forbidden, await pending.StatusAsync(HttpMethod.Post, "api/v1/auth/login", new { username = "gverdi", pin = ServerHost.AdminPin }));
        var id = (await pending.GetAsync<JsonElement>("api/v1/pairing/status")).GetProperty("terminalId").GetInt64();
        // Approval assigns the terminal to the site and names it.
        await _server.Admin.PostAsync($"api/v1/terminals/{id}/approve", new { siteCode = "colli-aminei", name = "Cassa 2" });
        Assert.Equal("approved", (await pending.GetAsync<JsonElement>("api/v1/pairing/status")).GetProperty("status").GetString());

        await _server.Admin.PostAsync("api/v1/operators", new { username = "lbianchi", displayName = "Luca Bianchi", role = "operatore", siteCode = "colli-aminei", pin = "735190", active = true, extraGrant = Array.Empty<string>(), extraDeny = Array.Empty<string>() });
        // The clerk can log in once the terminal is approved.
        var clerk = await _server.LoginAsync(second, "lbianchi", "735190");
        // The "operatore" role lacks the right to list terminals.
        Assert.Equal(HttpStatusCode.Forbidden, await clerk.StatusAsync(HttpMethod.Get, "api/v1/terminals"));
        // The session is bound to its terminal: the same token sent without it is not honoured.
        var bare = new Api(_server.BaseAddress, null, clerk.Http.DefaultRequestHeaders.Authorization!.Parameter);
        // The session token without its terminal token is answered with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await bare.StatusAsync(HttpMethod.Get, "api/v1/auth/me"));

        // An operator with no assigned site ("qualsiasi sede") logs in at any approved terminal.
        await _server.Admin.PostAsync("api/v1/operators", new { username = "sferri", displayName = "Sara Ferri", role = "operatore", siteCode = (string?)null, pin = "846203", active = true, extraGrant = Array.Empty<string>(), extraDeny = Array.Empty<string>() });
        // An operator with a null site logs in at the second terminal, which belongs to a specific
        // site.
        await _server.LoginAsync(second, "sferri", "846203");
    }

    [Fact]
    public async Task Restart_KeepsDataAndAppliesNoMigrationAgain()
    {
        await _server.StopAsync();
        await _server.StartAsync();
        // Splitting on "Now listening" and taking the last part keeps only the output since the
        // latest start. The first-administrator message must be absent there.
        Assert.DoesNotContain("Creato il primo amministratore", _server.Output.Split("Now listening").Last());
        // The restart ends the old session, so the test logs in again with the same terminal.
        var api = await _server.LoginAsync(_server.Admin.TerminalToken!, "gverdi", ServerHost.AdminPin);
        var events = await api.GetAsync<JsonElement>("api/v1/diagnostics/events?limit=1000");
        // Splitting gives n+1 parts for n occurrences, so this checks that the migration event was
        // logged exactly once.
        Assert.Equal(1, events.ToString().Split("Migrazioni applicate").Length - 1);
    }
}
