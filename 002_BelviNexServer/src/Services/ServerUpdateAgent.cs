using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;

namespace BelviNex.Server.Services;

/// <summary>
/// Aggiornamento del server («toccare l'oro»). Il servizio non sostituisce mai i propri file:
/// verifica il pacchetto firmato e consegna il lavoro all'Updater con una richiesta firmata; l'Updater ferma,
/// backup, magazzino, installazione, avvio, verifica /health, e a un esito negativo ripristina da solo e
/// avvia la versione vecchia.
/// </summary>
public sealed class ServerUpdateAgent : BackgroundService
{
	private readonly UpdateStore _store;
	private readonly UpdateHubService _hub;
	private readonly SystemStore _system;
	private readonly ServerOptions _options;
	private readonly IClock _clock;
	private readonly ILogger<ServerUpdateAgent> _logger;
	private readonly UpdateMaintenanceGate _gate;

	public ServerUpdateAgent(UpdateStore store, UpdateHubService hub, SystemStore system, ServerOptions options, IClock clock, ILogger<ServerUpdateAgent> logger, UpdateMaintenanceGate gate)
	{
		_store = store;
		_hub = hub;
		_system = system;
		_options = options;
		_clock = clock;
		_logger = logger;
		_gate = gate;
		// The default poll interval of one minute is settable so the loop can run at another pace.
		Interval = TimeSpan.FromMinutes(1);
	}

	public TimeSpan Interval { get; set; }

	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		// Le assegnazioni del server passano per la tabella degli obiettivi come quelle dei terminali; il server
		// chiede al proprio Updater tramite la richiesta firmata, non scaricando il pacchetto da sé stesso.
		await Task.Delay(TimeSpan.FromSeconds(45), stoppingToken).ContinueWith(_ => { }, TaskScheduler.Default);
		// The Delay continuations swallow cancellation, so shutdown leaves the loop through this
		// check and no exception is thrown.
		while (!stoppingToken.IsCancellationRequested)
		{
			try { TickOnce(); }
			catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "Controllo aggiornamento del server non riuscito"); }
			await Task.Delay(Interval, stoppingToken).ContinueWith(_ => { }, TaskScheduler.Default);
		}
	}

	public string? TickOnce()
	{
		var target = _store.ActiveTarget(null);
		if (target is null) return null;
		// Once the request has been handed to the Updater, this service does nothing more for it;
		// the Updater restarts the server.
		if (target.State == "installing") return null; // la consegna all'Updater è già avvenuta
		// ISO timestamps compare as ordinal strings, so a deferral still in the future skips this
		// tick.
		if (target.State == "deferred" && target.DeferredUntil is not null && string.CompareOrdinal(target.DeferredUntil, Iso.Now(_clock)) > 0) return null;

		var manifest = _store.Manifest(target.ReleaseVersion);
		var package = _store.PackagePath(target.ReleaseVersion);
		if (manifest is null || package is null || !File.Exists(package))
		{
			return _store.Report(null, new UpdateReportRequest(target.ReleaseVersion, "failed", 0, null, "Pacchetto non presente nella cartella delle release del server.", ServerInfo.Version)).State;
		}
		// A release that is not newer than the running one closes as installed, so a downgrade is
		// never handed to the Updater.
		if (ReleaseSigning.Compare(target.ReleaseVersion, ServerInfo.Version) <= 0)
		{
			// Gia' in esecuzione: l'assegnazione si chiude senza toccare nulla.
			return _store.Report(null, new UpdateReportRequest(target.ReleaseVersion, "installed", 100, "Versione già in esecuzione", null, ServerInfo.Version)).State;
		}
		// Signature and hash are checked again at install time, because trusted keys or files on
		// disk may have changed since the import.
		var verify = ReleaseSigning.Verify(manifest, _hub.TrustedKeys);
		if (!verify.Ok)
		{
			return _store.Report(null, new UpdateReportRequest(target.ReleaseVersion, "failed", 0, null, "Manifest non più verificabile: " + verify.Error, ServerInfo.Version)).State;
		}
		if (!string.Equals(ReleaseSigning.Sha256File(package), manifest.Package.Sha256, StringComparison.OrdinalIgnoreCase))
		{
			return _store.Report(null, new UpdateReportRequest(target.ReleaseVersion, "failed", 0, null, "Impronta del pacchetto sul disco diversa da quella firmata.", ServerInfo.Version)).State;
		}
		// Stato osservabile dalla gestione anche mentre si aspetta la finestra di quiete e si esegue il backup.
		_store.Report(null, new UpdateReportRequest(target.ReleaseVersion, "verified", 100, "Pacchetto verificato sul server", null, null));

		// Due casse nello stesso momento non esistono: finestra di quiete e silenzio a operatore presente.
		var busy = _store.ServerBusyReasons();
		// While the server is busy the target becomes "deferred" and is retried on later ticks.
		if (busy.Count > 0)
		{
			return _store.Report(null, new UpdateReportRequest(target.ReleaseVersion, "deferred", 100, "Rinviato: " + string.Join("; ", busy), null, null)).State;
		}
		var service = UpdatePaths.UpdaterServiceStatus();
		// Without a running Updater service the target is marked failed, not deferred.
		if (service != "Running")
		{
			// Niente avvio diretto dell'Updater come ripiego: senza il servizio l'aggiornamento resta in errore;
			// bisogna installare/avviare il servizio, poi si riprova.
			return _store.Report(null, new UpdateReportRequest(target.ReleaseVersion, "failed", 100, null,
				"Servizio «BELVINEX Updater» " + service + ": installare/avviare il servizio oppure eseguire l'MSI manualmente sull'HP.", null)).State;
		}
		// Finestra di manutenzione del server: una sola alla volta, mai sovrapposta a un'altra operazione già in corso.
		try { _gate.Acquire(0); }
		catch (ConcurrencyException ex) { return _store.Report(null, new UpdateReportRequest(target.ReleaseVersion, "deferred", 100, ex.Message, null, null)).State; }
		// Acquire(0) does not wait: if another maintenance window is open, the update is deferred
		// rather than blocking the tick.
		try
		{
			// The backup is taken before the request is written, so the Updater always has a
			// restore point that matches the current data.
			var backup = _system.Backup(_options.BackupDirectory);
			_system.Log("info", "updates", "backup", "Backup prima dell'aggiornamento del server: " + Path.GetFileName(backup));
			var request = new UpdaterRequest(
				target.ReleaseVersion,
				Path.Combine(Path.GetDirectoryName(package)!, "release.json"),
				package,
				"server",
				Iso.Now(_clock),
				null,
				null,
				ServerInfo.Version);
			UpdatePaths.WriteRequest(request);
			var progress = _store.Report(null, new UpdateReportRequest(target.ReleaseVersion, "installing", 100,
				$"Richiesta consegnata all'Updater alle {Iso.Now(_clock)}; il servizio verrà fermato e riavviato (backup {Path.GetFileName(backup)})", null, null)).State;
			_system.Log("warn", "updates", "installing", "Aggiornamento del server alla " + target.ReleaseVersion + " consegnato all'Updater");
			return progress;
		}
		catch
		{
			// The gate is released only on failure; after a successful handoff it stays held while
			// the Updater stops and restarts the server.
			_gate.Release(0);
			throw;
		}
	}
}
