using System.Diagnostics;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelviNex.Updater;

/// <summary>
/// Servizio Windows «BelviNexUpdater»: esegue a intervalli un giro di <see cref="UpdaterCore"/> sulla coda delle richieste.
/// </summary>
public sealed class UpdaterService : BackgroundService
{
    private readonly UpdaterCore _core;
    private readonly ILogger<UpdaterService> _logger;

    public UpdaterService(UpdaterPaths paths, string version, ILogger<UpdaterService> logger)
    {
        _logger = logger;
        // Same wiring as the --once pass in Program: trusted keys are re-read on every validation.
        _core = new UpdaterCore(paths, version, ReleaseSigning.TrustedKeys(AppContext.BaseDirectory), UpdaterCore.RunMsiexecAsync, m => logger.LogInformation("{Message}", m))
        {
            Relaunch = RelaunchInUserSession,
            TrustedKeysProvider = () => ReleaseSigning.TrustedKeys(AppContext.BaseDirectory)
        };
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // One pass every 10 seconds; a failed pass is logged and the queue is scanned again on the
        // next one.
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await _core.ProcessOnceAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "Giro dell'Updater non riuscito"); }
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Riavvia il programma indicato nella richiesta. Qui è un avvio semplice dal servizio, non ancora nella sessione dell'utente
    /// (su Windows servirebbe WTSQueryUserToken/CreateProcessAsUser); un programma assente è segnalato a chi chiama.
    /// </summary>
    public static void RelaunchInUserSession(UpdaterRequest request)
    {
        if (!File.Exists(request.RelaunchExe)) throw new FileNotFoundException("programma da riavviare non trovato: " + request.RelaunchExe);
        var psi = new ProcessStartInfo(request.RelaunchExe) { UseShellExecute = false, Arguments = request.RelaunchArguments ?? "" };
        Process.Start(psi)?.Dispose();
    }
}
