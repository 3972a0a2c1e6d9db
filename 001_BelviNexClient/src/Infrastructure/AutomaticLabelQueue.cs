/*
 * While enabled, polls the server every three seconds for queued jobs of the current site and
 * hands them to the dispatch helper with callbacks that recheck the session, filter eligible jobs,
 * claim a job with its version and printer, and print it locally. Start checks the login, print
 * permission, online state, terminal, printer and label profile before enabling. Stop and Start
 * both bump a generation counter, so a poll already in flight sees itself as stale. Session
 * expiry, logout, or a change of operator, site or connection stops the queue. Any failure stops
 * it and warns, and nothing is retried.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Printing;
using System.Windows.Threading;

namespace BelviNex.Client.Infrastructure;

public sealed partial class AutomaticLabelQueue : ObservableObject
{
    /// <summary>
    /// DispatcherTimer raises Tick on its dispatcher thread, so polls start on the thread that
    /// created the queue.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly ApiClient _api;
    private readonly SessionService _session;
    private readonly ClientSettings _settings;
    private readonly PrintingService _printing;
    private readonly Notifier _notifier;
    private readonly AutomaticLabelDispatch _dispatch = new();
    /// <summary>
    /// Compared against the value a poll captured; a Stop then Start during one poll still marks
    /// that poll as stale.
    /// </summary>
    private int _generation;
    /// <summary>
    /// A tick can fire while a poll is still awaiting; this flag skips the overlapping poll and
    /// makes Start refuse.
    /// </summary>
    private bool _running;
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _status = "Stampa automatica etichette disattivata.";
    public AutomaticLabelQueue(ApiClient api, SessionService session, ClientSettings settings, PrintingService printing, Notifier notifier, UpdateAgent updates)
    {
        _api = api; _session = session; _settings = settings; _printing = printing; _notifier = notifier;
        _timer.Tick += async (_, _) => await PollAsync();
        session.SessionExpired += (_, _) => Stop(); session.LoggedOut += (_, _) => Stop();
        session.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(session.Operator) or nameof(session.SiteCode) or nameof(session.Connection)) Stop(); };
        // The update agent gets a message while enabled or while a poll is running, and null
        // otherwise.
        updates.RegisterBusyCheck("automatic-labels", () => Enabled || _running ? "stampa automatica etichette attiva: disattivarla nella Coda di stampa" : null);
    }
    public void Start()
    {
        if (_running) throw new InvalidOperationException("Attendi la conclusione del tentativo precedente.");
        // `is not > 0` rejects both a null and a non-positive terminal id.
        if (!_session.IsLoggedIn || !_session.Can(Permission.PrintManage) || _session.Connection != ConnectionState.Online || _settings.Machine.TerminalId is not > 0) throw new InvalidOperationException("Serve una sessione collegata con permesso di gestione stampa.");
        var printer = _printing.PrinterFor("etichetta_prodotto");
        if (string.IsNullOrWhiteSpace(printer)) throw new InvalidOperationException("Configura la stampante etichette.");
        // Validated here so a bad profile fails before the queue is enabled.
        _printing.LabelProfile(printer).Validate();
        _generation++; Enabled = true; Status = "Attiva per questa sessione: solo etichette assegnate a questo PC e alla stampante " + printer + ".";
        // Polls once at once instead of waiting three seconds for the first tick.
        _timer.Start(); _ = PollAsync();
    }
    public void Stop()
    {
        // Nothing is cancelled; a running poll stops claiming because StillCurrent now fails on
        // the generation.
        _generation++; Enabled = false; _timer.Stop(); Status = "Stampa automatica disattivata. Un invio già iniziato può essere ancora nello spooler.";
    }
    private async Task PollAsync()
    {
        // Token, site, terminal and printer are captured once so StillCurrent can detect any
        // change during the awaits.
        if (!Enabled || _running) return; _running = true; var generation = _generation; var token = _api.SessionToken;
        var site = _session.SiteCode; var terminal = _settings.Machine.TerminalId; var printer = _printing.PrinterFor("etichetta_prodotto");
        bool StillCurrent() => Enabled && generation == _generation && token == _api.SessionToken && _session.IsLoggedIn && _session.Can(Permission.PrintManage) && _session.Connection == ConnectionState.Online && site == _session.SiteCode && terminal == _settings.Machine.TerminalId && printer == _printing.PrinterFor("etichetta_prodotto");
        try
        {
            await _dispatch.RunOnceAsync(async () => (await _api.GetAllPagesAsync<PrintJobDto>("api/v1/print/jobs/page?status=" + Uri.EscapeDataString("in_coda") + "&siteCode=" + Uri.EscapeDataString(site))).Items,
                StillCurrent,
                job => AutomaticLabelDispatch.Eligible(job, site, terminal, printer),
                job => _api.PostAsync<PrintJobDto>($"api/v1/print/jobs/{job.Id}/claim-label", new PrintLabelClaimRequest(job.Version, printer)),
                job => _printing.ExecuteQueuedLabelAsync(job));
            // A context change, such as a new label printer in preferences, ends polling for good
            // instead of resuming on the next tick.
            if (Enabled && !StillCurrent()) Stop();
        }
        catch (Exception)
        {
            // Stop runs first, so its own status is overwritten by this warning.
            Stop(); Status = "Stampa automatica fermata: verifica coda e spooler prima di riattivarla. Nessun tentativo viene ripetuto automaticamente."; _notifier.Warning(Status);
        }
        finally { _running = false; }
    }
}
