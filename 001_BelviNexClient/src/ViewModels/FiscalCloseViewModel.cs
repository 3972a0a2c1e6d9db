/*
 * Drives the daily fiscal close for one site and day. It loads an overview from the API and
 * derives the flags that enable or block each action. There are two close paths: a direct Z10
 * print followed by an explicit reset confirmation, or a guided manual close recorded as ok or
 * failed. LoadAsync has to run first, because it stores the site and day that Reload and every
 * post reuse. Each action posts and then reloads, and OnOverviewChanged refreshes the derived
 * flags and refills the two collections. Sales without a final fiscal outcome block both close
 * paths until they are reconciled or re-emitted.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

public sealed partial class FiscalCloseViewModel : ViewModelBase
{
    /// <summary>
    /// Assigning Overview runs OnOverviewChanged, which is the only place the derived flags (apart
    /// from CanClose) and both collections are refreshed.
    /// </summary>
    [ObservableProperty] private FiscalDailyCloseOverviewDto? _overview;
    /// <summary>
    /// Target of Reconcile and Retry, and both do nothing while it is null; it is set through the
    /// SelectUnresolved command.
    /// </summary>
    [ObservableProperty] private FiscalUnresolvedSaleDto? _selectedUnresolved;
    public ObservableCollection<FiscalUnresolvedSaleDto> Unresolved { get; } = [];
    public ObservableCollection<string> ManualSteps { get; } = [];

    public FiscalCloseViewModel(AppServices app) : base(app) { }
    /// <summary>
    /// This depends only on the permission, not on Overview, so LoadAsync raises its change notice
    /// separately.
    /// </summary>
    public bool CanClose => Can(Permission.CashClosure);
    public bool HasOverview => Overview is not null;
    /// <summary>Azzeramento diretto Form 200: richiede supporto
    /// cassa, nessuna stampa Z10 appena inviata non confermata e nessuna
    /// vendita senza esito definitivo.</summary>
    public bool CanDirect => Overview is { DirectZ10Supported: true }
        && Overview.Last is not { Status: "confirmed" or "awaiting_confirmation" }
        && Overview.UnresolvedSales.Count == 0 && CanClose;
    /// <summary>
    /// True right after a direct print; ConfirmZ10 acts only in this state.
    /// </summary>
    public bool AwaitingConfirmation => Overview?.Last is { Status: "awaiting_confirmation" };
    /// <summary>
    /// Needs both the pending status and the guided_manual mode; only then does ConfirmGuided act.
    /// </summary>
    public bool GuidedPending => Overview?.Last is { Status: "pending", Mode: "guided_manual" };
    public bool Confirmed => Overview?.Last is { Status: "confirmed" };

    /// <summary>Avvio guidato possibile se niente è confermato/in corso
    /// e nessuna vendita è senza esito definitivo.</summary>
    public bool CanStartGuided => Overview is not null && !Confirmed && !AwaitingConfirmation && !GuidedPending
                                  && Overview.UnresolvedSales.Count == 0 && CanClose;

    /// <summary>
    /// The status of the last closure wins. An unrecognized status, or no last closure, falls
    /// through to the unresolved-sales message.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (Overview is null) return "";
            var last = Overview.Last;
            if (last is not null)
            {
                switch (last.Status)
                {
                    case "confirmed":
                        // Mode direct_form200 is labelled "Z10 diretta"; any other mode is
                        // labelled "guidata".
                        return $"Chiusura fiscale confermata alle {last.CompletedAt} ({(last.Mode == "direct_form200" ? "Z10 diretta" : "guidata")}).";
                    case "awaiting_confirmation":
                        return "Rapporto Z10 stampato dalla Form 200: controlla la stampa, poi conferma l'azzeramento (passaggio irreversibile).";
                    case "pending":
                        return "Chiusura guidata avviata: esegui i passaggi sulla cassa e conferma l'esito.";
                    case "failed":
                        return $"Ultimo tentativo non riuscito: {last.Note}";
                }
            }
            // When UnresolvedSales is null, ?.Count > 0 is false, so the "no closure recorded"
            // text is shown.
            return Overview.UnresolvedSales?.Count > 0
                ? $"{Overview.UnresolvedSales.Count} vendite con esito fiscale non definitivo: risolvile prima della chiusura."
                : "Nessuna chiusura fiscale registrata per la giornata.";
        }
    }

    /// <summary>
    /// Inputs for Reconcile; they are cleared only after a successful post.
    /// </summary>
    [ObservableProperty] private string _reconcileNumber = "";
    [ObservableProperty] private string _reconcileNote = "";
    /// <summary>
    /// Sent with ConfirmGuided after passing through Clean, then reset to empty.
    /// </summary>
    [ObservableProperty] private string _closureNote = "";

    /// <summary>
    /// Set only by LoadAsync. While the site code is empty, Reload returns a completed task without
    /// calling the API.
    /// </summary>
    private string _siteCode = "";
    private string _day = "";

    public async Task LoadAsync(string siteCode, DateTime day)
    {
        _siteCode = siteCode;
        // Sent as a calendar date without time, so the time part of the argument is ignored.
        _day = day.ToString("yyyy-MM-dd");
        OnPropertyChanged(nameof(CanClose));
        await RunAsync(async () =>
        {
            Overview = await Api.GetAsync<FiscalDailyCloseOverviewDto>(
                $"api/v1/fiscal/daily-close?siteCode={_siteCode}&day={_day}");
        }, null, true);
    }

    [RelayCommand] private Task Reload() => _siteCode.Length == 0
        ? Task.CompletedTask
        : RunAsync(async () => Overview = await Api.GetAsync<FiscalDailyCloseOverviewDto>(
            $"api/v1/fiscal/daily-close?siteCode={_siteCode}&day={_day}"), null, true);

    [RelayCommand]
    private async Task PrintZ10()
    {
        // Rechecks the gate because the command can run whatever state the button shows.
        if (!CanDirect) return;
        // CanDirect being true implies Overview is non-null, which is what the null-forgiving
        // operator relies on.
        if (!Dialogs.Confirm($"Stampare il rapporto Z10 sulla Form 200 ({Overview!.DirectZ10Message})?" +
                "\n\nLa stampa NON azzera ancora: dopo il controllo della stampa servirà la conferma esplicita.",
                "Chiusura fiscale Z10")) return;
        await RunAsync(async () =>
        {
            // The print alone does not reset. The reload fetches the recorded status, and
            // ConfirmZ10 becomes possible once that status is awaiting_confirmation.
            await Api.PostAsync<FiscalDailyClosureDto>("api/v1/fiscal/daily-close/direct/print",
                new FiscalDailyCloseRequest(_siteCode, _day));
            await Reload();
        }, success: "Rapporto Z10 inviato alla Form 200: controlla la stampa e poi conferma.");
    }

    [RelayCommand]
    private async Task ConfirmZ10()
    {
        if (!AwaitingConfirmation || Overview?.Last is null) return;
        if (!Dialogs.Confirm("La stampa Z10 è corretta e completa?" +
                "\n\nLa conferma invia l'azzeramento ($1081): passaggio irreversibile sul registratore.", "Conferma Z10")) return;
        await RunAsync(async () =>
        {
            // The reset targets the Id of the last closure, the one that was printed.
            await Api.PostAsync<FiscalDailyClosureDto>($"api/v1/fiscal/daily-close/{Overview.Last.Id}/direct-reset", new { });
            await Reload();
        }, success: "Chiusura fiscale Z10 completata.");
    }

    [RelayCommand]
    private async Task StartGuided()
    {
        // Starting is refused while anything is confirmed, awaiting confirmation or
        // guided-pending, and while any sale is unresolved.
        if (!CanStartGuided) return;
        await RunAsync(async () =>
        {
            await Api.PostAsync<FiscalDailyClosureDto>("api/v1/fiscal/daily-close/start",
                new FiscalDailyCloseRequest(_siteCode, _day));
            await Reload();
        }, success: "Chiusura guidata avviata: segui i passaggi indicati sulla cassa.");
    }

    [RelayCommand]
    private async Task ConfirmGuided(string ok)
    {
        if (!GuidedPending || Overview?.Last is null) return;
        // Any command parameter other than exactly "ok" records the close as failed.
        bool success = ok == "ok";
        if (!Dialogs.Confirm(success
                ? "Confermi che il rapporto Z10 e il rapporto telematico sono stati stampati con esito OK?"
                : "Registrare la chiusura come NON riuscita?", "Chiusura guidata")) return;
        await RunAsync(async () =>
        {
            await Api.PostAsync<FiscalDailyClosureDto>($"api/v1/fiscal/daily-close/{Overview.Last.Id}/confirm",
                new FiscalDailyCloseConfirmRequest(success, Clean(ClosureNote)));
            ClosureNote = "";
            await Reload();
        }, success: success ? "Chiusura fiscale confermata." : "Chiusura registrata come non riuscita.");
    }

    [RelayCommand]
    private void SelectUnresolved(FiscalUnresolvedSaleDto sale) => SelectedUnresolved = sale;

    [RelayCommand]
    private async Task Reconcile()
    {
        if (SelectedUnresolved is null) return;
        // Both values are trimmed first. A note such as "  checked  " becomes 7 characters, so it
        // triggers the warning.
        if (ReconcileNumber.Trim().Length == 0 || ReconcileNote.Trim().Length < 10)
        {
            Notifier.Warning("Indica il numero del documento stampato e come lo hai verificato (almeno 10 caratteri).");
            return;
        }
        await RunAsync(async () =>
        {
            await Api.PostAsync<FiscalJobDto>($"api/v1/fiscal/sales/{SelectedUnresolved.Id}/reconcile",
                new { receiptNumber = ReconcileNumber.Trim(), note = ReconcileNote.Trim() });
            ReconcileNumber = "";
            ReconcileNote = "";
            await Reload();
        }, success: "Vendita riconciliata con il documento stampato.");
    }

    [RelayCommand]
    private async Task Retry()
    {
        if (SelectedUnresolved is null) return;
        // A sale in the inviato status has an uncertain outcome, so it is never re-emitted; the
        // user is sent to reconciliation instead.
        if (SelectedUnresolved.FiscalStatus == "inviato")
        {
            Notifier.Warning("Esito incerto: non si ripete l'invio. Verifica sulla cassa e usa la riconciliazione con il numero del documento.");
            return;
        }
        await RunAsync(async () =>
        {
            // No payment method is passed on a retry.
            var job = await Api.PostAsync<FiscalJobDto>($"api/v1/fiscal/sales/{SelectedUnresolved.Id}/emit",
                new FiscalEmitRequest(PaymentMethod: null));
            // Shows the job message, falling back to its status when the message is null.
            Notifier.Info(job.Message ?? job.Status);
            await Reload();
        });
    }

    partial void OnOverviewChanged(FiscalDailyCloseOverviewDto? value)
    {
        // Every property derived from Overview must be listed here, or the view keeps its stale
        // value.
        foreach (var p in new[] { nameof(HasOverview), nameof(CanDirect), nameof(AwaitingConfirmation),
                     nameof(GuidedPending), nameof(Confirmed), nameof(CanStartGuided), nameof(StatusText) })
            OnPropertyChanged(p);
        // A null overview or a null list empties the collection rather than leaving old entries.
        Replace(Unresolved, value?.UnresolvedSales ?? []);
        Replace(ManualSteps, value?.ManualSteps ?? []);
    }
}
