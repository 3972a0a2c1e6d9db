/*
 * Pages through print jobs fetched from the API, filtered by status and by site, and shows the
 * event history of the selected job. An operator with print permission can use it to reconcile,
 * cancel or retry a job, or to print a queued label on this PC. Changes to the filter, scope or
 * page reset or adjust the page number and then call Refresh. A change of selection re-raises the
 * permission flags and loads that job's history. Refresh and LoadHistory each bump a sequence
 * counter so that only the newest response is applied. Commands that change a job send the row's
 * Version and the Reason text, then reload the page.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Converters;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

public sealed partial class PrintQueueViewModel(AppServices app) : ViewModelBase(app), INavigationAware, IChangeAware
{
    /// <summary>
    /// The page opens filtered on uncertain jobs, which are the ones that need an operator's check.
    /// </summary>
    [ObservableProperty] private Choice _statusFilter = new("incerto", "Da verificare");
    [ObservableProperty] private bool _allSites;
    [ObservableProperty] private PrintQueueRow? _selected;
    [ObservableProperty] private string _reason = "";
    [ObservableProperty] private int _pageNumber = 1;
    [ObservableProperty] private int _total;
    /// <summary>
    /// Each Refresh takes a new value from this counter and drops its result if another Refresh has
    /// started since; _historySequence does the same for LoadHistory.
    /// </summary>
    private int _loadSequence;
    private int _historySequence;

    public const int PageSize = 50;
    public AutomaticLabelQueue AutomaticLabels => App.AutomaticLabels;
    public ObservableCollection<PrintQueueRow> Jobs { get; } = [];
    public ObservableCollection<string> History { get; } = [];
    public IReadOnlyList<Choice> Statuses { get; } = new[] { new Choice("", "Tutti gli stati") }
        .Concat(PrintJobStatus.All.Select(s => new Choice(s, PrintJobStatus.Label(s)))).ToList();
    public bool CanAllSites => Session.IsAdmin;
    public string Scope => AllSites && CanAllSites ? "Tutte le sedi" : Labels.Generic(SiteCode);
    /// <summary>
    /// Ceiling division with a floor of one page: Total 0 gives 1 page, Total 101 gives (101+49)/50
    /// = 3 pages.
    /// </summary>
    public string PageInfo => $"Pagina {PageNumber} di {Math.Max(1, (Total + PageSize - 1) / PageSize)} · {Total} lavori";
    public bool HasPrevious => PageNumber > 1;
    /// <summary>
    /// The long cast keeps PageNumber * PageSize from overflowing int. With PageNumber 2 and Total
    /// 100, 100 &lt; 100 is false, so there is no next page.
    /// </summary>
    public bool HasNext => PageNumber * (long)PageSize < Total;
    /// <summary>
    /// Fiscal receipts are always excluded, and confirming is allowed only for jobs that are
    /// uncertain or in error.
    /// </summary>
    public bool CanConfirm => Can(Permission.PrintManage)
        && Selected?.Job is { Kind: not "scontrino_fiscale", Status: "incerto" or "errore" };
    /// <summary>
    /// Cancel covers every case Confirm allows, plus jobs still waiting in the queue.
    /// </summary>
    public bool CanCancel => CanConfirm || (Can(Permission.PrintManage) && Selected?.Job is { Kind: not "scontrino_fiscale", Status: "in_coda" });
    public bool CanRetry => Can(Permission.PrintManage)
        && Selected?.Job is { Kind: not "scontrino_fiscale", Status: "errore" or "annullato" };
    public bool CanPrintLabel => Can(Permission.PrintManage)
        && Selected?.Job is { Kind: "etichetta_prodotto" or "etichetta_riparazione", Status: "in_coda" } job
        && (job.TerminalId is null || job.TerminalId == App.Settings.Machine.TerminalId);
    public string SelectedInfo => Selected is null
        ? "Seleziona un lavoro per leggere lo storico."
        : $"Lavoro {Selected.Job.Id} · {Selected.Kind} · {Selected.Status} · {Selected.Site}. {Selected.Job.ErrorMessage}";

    /// <summary>
    /// Resetting to page 1 avoids asking for a page past the end of the new result.
    /// </summary>
    partial void OnStatusFilterChanged(Choice value) { PageNumber = 1; _ = Refresh(); }
    partial void OnAllSitesChanged(bool value) { PageNumber = 1; OnPropertyChanged(nameof(Scope)); _ = Refresh(); }
    /// <summary>
    /// The Can* flags and SelectedInfo are computed from Selected, so the bindings need these
    /// explicit notifications.
    /// </summary>
    partial void OnSelectedChanged(PrintQueueRow? value)
    {
        OnPropertyChanged(nameof(CanPrintLabel));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(SelectedInfo));
        _ = LoadHistory();
    }
    /// <summary>
    /// PageInfo, HasPrevious and HasNext depend on both PageNumber and Total.
    /// </summary>
    partial void OnPageNumberChanged(int value) => PageChanged();
    partial void OnTotalChanged(int value) => PageChanged();

    private void PageChanged()
    {
        OnPropertyChanged(nameof(PageInfo));
        OnPropertyChanged(nameof(HasPrevious));
        OnPropertyChanged(nameof(HasNext));
    }

    public void OnNavigatedTo()
    {
        OnPropertyChanged(nameof(CanAllSites));
        OnPropertyChanged(nameof(Scope));
        _ = Refresh();
    }
    /// <summary>
    /// Only change events for print jobs trigger a reload.
    /// </summary>
    public void OnChange(ChangeEventDto change) { if (change.Entity == "print_job") _ = Refresh(); }

    [RelayCommand]
    private Task StartAutomaticLabels() => RunAsync(() =>
    {
        if (Dialogs.Confirm("Attivare per questa sessione la stampa automatica delle etichette assegnate a questo PC?"
                            + " Verifica prima stampante, carta e coda Windows. Il consumo continua anche cambiando pagina;"
                            + " si ferma al logout o al primo errore.", "Stampa automatica etichette"))
            AutomaticLabels.Start();
        return Task.CompletedTask;
    }, blocking: false);

    [RelayCommand] private void StopAutomaticLabels() => AutomaticLabels.Stop();

    [RelayCommand]
    private Task Refresh() => RunAsync(async () =>
    {
        var sequence = Interlocked.Increment(ref _loadSequence);
        // The site parameter is dropped only for an admin who chose all sites. Everyone else stays
        // restricted to their own site, even if AllSites is set.
        var site = AllSites && CanAllSites ? "" : $"&siteCode={Uri.EscapeDataString(SiteCode)}";
        var status = string.IsNullOrEmpty(StatusFilter.Code) ? "" : $"&status={Uri.EscapeDataString(StatusFilter.Code)}";
        var page = await Api.GetAsync<Page<PrintJobDto>>($"api/v1/print/jobs/page?page={PageNumber}&pageSize={PageSize}{site}{status}");
        // A newer Refresh has started, so this response is stale and is discarded.
        if (sequence != _loadSequence) return;
        var pages = Math.Max(1, (page.Total + PageSize - 1) / PageSize);
        // If the list shrank under the current page, clamp and reload. For example, Total 50 on
        // page 2 gives pages = 1, so page 1 is fetched.
        if (PageNumber > pages) { PageNumber = pages; await Refresh(); return; }
        // Selection is restored by Id after the rows are replaced. If the job is no longer on the
        // page, Selected becomes null and the history is cleared.
        var selectedId = Selected?.Job.Id;
        Replace(Jobs, page.Items.Select(j => new PrintQueueRow(j)));
        Total = page.Total;
        Selected = Jobs.FirstOrDefault(j => j.Job.Id == selectedId);
    });

    private Task LoadHistory() => RunAsync(async () =>
    {
        var sequence = Interlocked.Increment(ref _historySequence);
        var selected = Selected;
        if (selected is null) { Replace(History, []); return; }
        var events = await Api.GetAsync<List<PrintJobEventDto>>($"api/v1/print/jobs/{selected.Job.Id}/events");
        // The history is discarded if a newer load started or the selection moved to another job
        // while the request ran.
        if (sequence != _historySequence || Selected?.Job.Id != selected.Job.Id) return;
        Replace(History, events.Select(e => $"{Iso.ToLocalDisplay(e.At)} · {ActionLabel(e.Action)} · {PrintJobStatus.Label(e.Status)} · operatore {e.OperatorId?.ToString() ?? "sistema"}, postazione {e.TerminalId?.ToString() ?? "—"}\n{e.Reason}"));
    });

    /// <summary>
    /// Unknown action codes are shown as they are.
    /// </summary>
    private static string ActionLabel(string action) => action switch
    {
        "create" => "Accodato",
        "claim" => "Preso in carico",
        "result" => "Esito ricevuto",
        "lease_expired" => "Conferma scaduta",
        "reconcile" => "Verifica operatore",
        "retry" => "Riaccodato",
        "migration" => "Recupero precedente",
        _ => action
    };

    [RelayCommand] private async Task PreviousPage() { if (HasPrevious) { PageNumber--; await Refresh(); } }
    [RelayCommand] private async Task NextPage() { if (HasNext) { PageNumber++; await Refresh(); } }
    [RelayCommand] private Task ConfirmResult() => Resolve("completato");
    [RelayCommand] private Task CancelJob() => Resolve("annullato");

    private Task Resolve(string status) => RunAsync(async () =>
    {
        // Permission and status are checked again here, because the state may have changed since
        // the button was enabled.
        if (Selected is not { } row || (status == "completato" ? !CanConfirm : !CanCancel)) return;
        if (!Dialogs.Confirm($"{SelectedInfo}\n\n{(status == "completato" ? "Confermare l'invio dopo aver verificato stampante e postazione?" : "Annullare dopo aver verificato che il vecchio tentativo non sia ancora in esecuzione o nello spooler?")}\n\nVerifica: {Reason}", "Riconcilia stampa")) return;
        // The row's Version is sent as it was loaded, together with the operator's Reason text.
        await Api.PostAsync<PrintJobDto>($"api/v1/print/jobs/{row.Job.Id}/reconcile", new PrintJobReconcileRequest(status, row.Job.Version, Reason));
        // Reason is cleared only once the post has returned.
        Reason = ""; await Refresh(); Notifier.Success("Verifica registrata. Nessun documento inviato alla stampante.");
    }, blocking: false);

    [RelayCommand]
    private Task PrintLabel() => RunAsync(async () =>
    {
        if (!CanPrintLabel || Selected is not { } row) return;
        // The printer is chosen per job kind from this station's settings.
        var printer = App.Printing.PrinterFor(row.Job.Kind);
        if (string.IsNullOrWhiteSpace(printer))
            throw new InvalidOperationException("Configura prima la stampante etichette di questa postazione.");
        // A job that names a target printer must match the one configured here.
        if (row.Job.PrinterName is not null && row.Job.PrinterName != printer)
            throw new InvalidOperationException("La destinazione richiesta è diversa dalla stampante etichette configurata.");
        // The label profile is validated before the operator is asked anything.
        App.Printing.LabelProfile(printer).Validate();
        if (!Dialogs.Confirm($"Inviare {row.Job.Copies} copie del lavoro #{row.Job.Id} alla stampante {printer} di questo PC?", "Stampa etichetta dalla coda")) return;
        try
        {
            // The claim is posted first, and the job returned by the claim is what gets printed.
            var claim = await Api.PostAsync<PrintJobDto>($"api/v1/print/jobs/{row.Job.Id}/claim-label", new PrintLabelClaimRequest(row.Job.Version, printer));
            await App.Printing.ExecuteQueuedLabelAsync(claim);
            Notifier.Success("Invio allo spooler completato. Verifica l'uscita delle etichette.");
        }
        catch
        {
            // The warning is shown and the error is rethrown so RunAsync still sees the failure.
            // The finally block reloads in both outcomes.
            Notifier.Warning("Invio non confermato. Verifica stampante e coda Windows: non ripetere automaticamente. Senza conferma il lavoro passa a Da verificare entro cinque minuti.");
            throw;
        }
        finally { await Refresh(); }
    }, blocking: false);

    [RelayCommand]
    private Task Retry() => RunAsync(async () =>
    {
        // As in Resolve, the checks are repeated before the confirmation dialog is shown.
        if (!CanRetry || Selected is not { } row) return;
        if (!Dialogs.Confirm(SelectedInfo + "\n\nRiaccodare può produrre una nuova copia. Verifica che il vecchio tentativo sia fermo e non sia rimasto nello spooler.\n\nMotivo: " + Reason, "Riaccoda dopo verifica")) return;
        await Api.PostAsync<PrintJobDto>($"api/v1/print/jobs/{row.Job.Id}/retry", new PrintJobRetryRequest(row.Job.Version, Reason));
        Reason = ""; await Refresh(); Notifier.Success("Lavoro riaccodato su richiesta dell'operatore.");
    }, blocking: false);
}
