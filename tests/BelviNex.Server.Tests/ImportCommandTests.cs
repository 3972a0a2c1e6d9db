using System.Text.Json;
using BelviNex.Tests.Data;

namespace BelviNex.Server.Tests;

public sealed class ImportCommandTests
{
    private static Task<(int Code, string Output)> RunServerCommand(params string[] args) => ServerHost.RunCommandAsync(null, args);

    [Fact]
    public async Task ImportDanea_IntoNewDataFolder_ThenServedByTheServer()
    {
        await using var server = new ServerHostScope();
        // The dump is written beside the data folder, not inside it.
        var dump = DaneaDump.Write(Path.Combine(server.Host.DataDirectory + "-dump"));
        var (code, output) = await RunServerCommand("import-danea", "--dump", dump, "--data", server.Host.DataDirectory, "--reference-date", "2025-12-31");
        Assert.True(code == 0, output);
        // A second run that names the data folder as the dump exits 66 instead of 0.
        Assert.Equal(66, (await RunServerCommand("import-danea", "--dump", server.Host.DataDirectory)).Code);

        // The server starts only after the import has filled its data folder.
        await server.Host.StartAsync();
        // The import writes the first administrator's PIN to this file, on the "PIN iniziale:"
        // line.
        var pin = File.ReadAllLines(Path.Combine(server.Host.DataDirectory, "PRIMO-ACCESSO.txt"))
            .Single(l => l.StartsWith("PIN iniziale:")).Split(':')[1].Trim();
        var api = await server.Host.LoginAsync(await server.Host.PairAsync("import-pc"), "mario", pin);
        var products = await api.GetAsync<JsonElement>("api/v1/products?q=COV01");
        Assert.Contains("Cover trasparente", products.ToString());
        var customers = await api.GetAsync<JsonElement>("api/v1/customers?q=Neri");
        Assert.Contains("Anna Neri", customers.ToString());
        // The dump is removed only when every assertion passed.
        Directory.Delete(dump, true);
    }

    /// <summary>A server host that is only started by the test, after the data folder is prepared.</summary>
    private sealed class ServerHostScope : IAsyncDisposable
    {
        public ServerHost Host { get; } = new();
        public async ValueTask DisposeAsync() => await Host.DisposeAsync();
    }
}
