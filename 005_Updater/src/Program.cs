/*
 * Starts the updater as a host registered as the BelviNexUpdater Windows service that logs only to
 * updater-service.log, or, with --once, runs a single console pass over the request queue.
 * --version prints the version and exits before any host is built.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BelviNex.Updater;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Build metadata after '+' is cut off, so 1.4.0+abc123 becomes 1.4.0; without the
        // attribute the version is 0.0.0.
        string version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0] ?? "0.0.0";
        if (args.Contains("--version")) { Console.WriteLine(version); return 0; }

        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = "BelviNexUpdater");
        UpdaterPaths paths = UpdaterPaths.Default();
        builder.Services.AddSingleton(paths);
        builder.Services.AddSingleton(sp => new UpdaterService(sp.GetRequiredService<UpdaterPaths>(), version, sp.GetRequiredService<ILogger<UpdaterService>>()));
        // The factory returns the registered singleton, so the hosted service and other resolvers
        // share one UpdaterService.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UpdaterService>());
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(new SafeFileLoggerProvider(Path.Combine(paths.Logs, "updater-service.log")));

        if (args.Contains("--once"))
        {
            UpdaterPaths p = UpdaterPaths.Default();
            UpdaterCore core = new(p, version, BelviNex.Core.Logic.ReleaseSigning.TrustedKeys(AppContext.BaseDirectory), UpdaterCore.RunMsiexecAsync, Console.WriteLine) { Relaunch = UpdaterService.RelaunchInUserSession, TrustedKeysProvider = () => BelviNex.Core.Logic.ReleaseSigning.TrustedKeys(AppContext.BaseDirectory) };
            IReadOnlyList<BelviNex.Core.Contracts.UpdaterResult> results = await core.ProcessOnceAsync(CancellationToken.None);
            Console.WriteLine($"Updater {version}: {results.Count} richieste elaborate");
            // Exit code 1 if any result failed; an empty queue gives 0, since All over no results
            // is true.
            return results.All(r => r.Success) ? 0 : 1;
        }

        IHost host = builder.Build();
        await host.RunAsync();
        return 0;
    }
}
