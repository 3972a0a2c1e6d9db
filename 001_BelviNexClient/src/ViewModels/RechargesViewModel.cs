/*
 * A recharge screen's view model: it loads agents, sessions and receipts from the recharges API,
 * opens or cancels a portal session on a chosen agent PC, and polls the active session until a
 * receipt arrives or the session leaves the queued/open states. It then lets the user print the
 * selected receipt, reset an incomplete print, or record its amount as a counter sale. LoadAsync
 * is the shared refresh that the commands call after a successful server change, and it restarts
 * the poll timer whenever the server reports an active session. Session and the timer are the
 * shared state: each assignment to Session re-raises HasSession and SessionText, which the poll
 * reads to decide when to stop.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

public sealed partial class RechargesViewModel : ViewModelBase, INavigationAware
{
    /// <summary>
    /// Bound lists that LoadAsync refills through Replace on every refresh.
    /// </summary>
    public ObservableCollection<LegacyConnectorAgentDto> Agents { get; } = [];
    public ObservableCollection<RechargeSessionDto> Sessions { get; } = [];
    public ObservableCollection<RechargeReceiptDto> Receipts { get; } = [];

    /// <summary>
    /// The PC that receives the session; LoadAsync fills it only while it is null, so a choice made
    /// by the user is kept across reloads.
    /// </summary>
    [ObservableProperty] private LegacyConnectorAgentDto? _agent;
    [ObservableProperty] private RechargeSessionDto? _session;
    [ObservableProperty] private RechargeReceiptDto? _selectedReceipt;
    [ObservableProperty] private string? _note;

    // Controllo dello stato attivo solo mentre la sessione è in coda o aperta.
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(2) };

    public RechargesViewModel(AppServices app) : base(app)
    {
        // Each tick runs one poll on the UI thread, because DispatcherTimer raises Tick through
        // the dispatcher.
        _poll.Tick += async (_, _) => await PollSessionAsync();
    }

    public bool CanOperate => Can(Permission.SalesCreate);
    public bool CanPrint => Can(Permission.PrintManage);
    /// <summary>
    /// False for a null session and for every status other than queued or open.
    /// </summary>
    public bool HasSession => Session is { Status: "queued" or "open" };

    /// <summary>
    /// Unknown statuses are shown as raw text, and a null session shows an empty string.
    /// </summary>
    public string SessionText => Session?.Status switch
    {
        "queued" => "Sessione in coda: l'estensione sul PC aprirà la pagina Kolme entro 30 secondi…",
        "open" => "Pagina Kolme aperta sul PC: completa la ricarica sul portale; la ricevuta verificata arriverà qui.",
        "received" => "Ricevuta acquisita.",
        "expired" => "Sessione scaduta (30 minuti). Aprine una nuova.",
        "cancelled" => "Sessione annullata.",
        _ => Session?.Status ?? "",
    };

    // L'incasso si registra una sola volta per ricevuta: con SaleId già
    // valorizzato il pulsante resta fermo.
    public bool CanRegisterIncome => SelectedReceipt is { SaleId: null } && CanOperate;

    /// <summary>
    /// Called by the toolkit when Session is assigned; the two derived properties have no backing
    /// fields, so bindings only refresh when they are raised here.
    /// </summary>
    partial void OnSessionChanged(RechargeSessionDto? value)
    {
        OnPropertyChanged(nameof(HasSession));
        OnPropertyChanged(nameof(SessionText));
    }

    partial void OnSelectedReceiptChanged(RechargeReceiptDto? value)
    {
        OnPropertyChanged(nameof(CanRegisterIncome));
    }

    /// <summary>
    /// Permission flags are re-raised on every visit, and the load is started without being
    /// awaited.
    /// </summary>
    public void OnNavigatedTo()
    {
        OnPropertyChanged(nameof(CanOperate));
        OnPropertyChanged(nameof(CanPrint));
        _ = LoadAsync();
    }

    [RelayCommand]
    private Task Reload() => LoadAsync();

    private async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            var overview = await Api.GetAsync<RechargeOverviewDto>("api/v1/recharges");
            Replace(Agents, overview.Agents);
            Replace(Sessions, overview.Sessions);
            // The id is saved before Replace because the reloaded receipts are new instances;
            // matching by Id re-selects the same receipt, and it becomes null if that receipt is
            // no longer listed.
            var selected = SelectedReceipt?.Id;
            Replace(Receipts, overview.Receipts);
            if (selected is not null)
            {
                SelectedReceipt = Receipts.FirstOrDefault(r => r.Id == selected);
            }

            Agent ??= Agents.FirstOrDefault();
            // The server's first active session wins; with none, the current Session is kept, so a
            // finished status can still be shown.
            Session = Sessions.FirstOrDefault(s => s.Status is "queued" or "open") ?? Session;
            Note = Agents.Count == 0
                ? "Nessuna estensione BELVINEX Connector (1.15.0 o successiva) in linea per " +
                  "questa sede: installala sul PC che usa il portale Kolme " +
                  "(Impostazioni → Cassa, POS e connettori)."
                : null;
            // Restarting here resumes polling when the screen is reopened while a session is still
            // running.
            if (HasSession)
            {
                _poll.Start();
            }
        }, null, true);
    }

    [RelayCommand]
    private async Task OpenSession()
    {
        // Without the sales permission the command returns silently.
        if (!CanOperate)
        {
            return;
        }

        if (Agent is null)
        {
            Notifier.Warning("Scegli il PC con l'estensione collegata.");
            return;
        }

        var done = await RunAsync(async () =>
        {
            // Only the agent id is sent, with SiteCode null; Agent was checked for null just
            // above.
            var envelope = await Api.PostAsync<SessionEnvelope>(
                "api/v1/recharges/sessions",
                new RechargeSessionRequest(SiteCode: null, AgentId: Agent!.AgentId));
            Session = envelope.Session;
        }, "Sessione Kolme aperta: sul PC si aprirà il portale.");
        // Polling starts only when RunAsync reports success.
        if (done)
        {
            _poll.Start();
        }
    }

    [RelayCommand]
    private async Task CancelSession()
    {
        if (Session is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // Session is cleared before the reload, and LoadAsync may then pick another active
            // session from the server.
            await Api.PostAsync($"api/v1/recharges/sessions/{Session.Id}/cancel", new { });
            Session = null;
            await LoadAsync();
        }, "Sessione annullata.");
    }

    // Ricevuta acquisita: la sessione termina il suo compito nel client.
    private async Task PollSessionAsync()
    {
        // Stops the timer once there is nothing active to follow, for example after a cancel.
        if (Session is null || !HasSession)
        {
            _poll.Stop();
            return;
        }

        try
        {
            var state = await Api.GetAsync<SessionState>($"api/v1/recharges/sessions/{Session.Id}");
            // Replacing Session triggers OnSessionChanged, so HasSession below reflects the new
            // server status.
            Session = state.Session;
            if (state.Receipt is not null)
            {
                _poll.Stop();
                // The reload runs first so that Receipts holds the new receipt; selecting it
                // afterwards overrides the selection LoadAsync restored.
                await LoadAsync();
                SelectedReceipt = Receipts.FirstOrDefault(r => r.Id == state.Receipt.Id);
                Notifier.Success(
                    $"Ricevuta Kolme acquisita: {state.Receipt.Description} per {state.Receipt.Phone} " +
                    $"({Money.Format(state.Receipt.AmountCents)}).");
            }
            else if (!HasSession)
            {
                // The session ended without a receipt (for example expired or cancelled), so the
                // user sees the matching status text.
                _poll.Stop();
                Notifier.Warning(SessionText);
            }
        }
        catch (ApiException ex)
        {
            // API errors are only logged locally and the timer keeps running, so the next tick
            // tries again.
            App.Diagnostics.Local("ricariche", ex.Message);
        }
    }

    [RelayCommand]
    private async Task PrintReceipt()
    {
        if (SelectedReceipt is null || !CanPrint)
        {
            return;
        }

        // A printed or uncertain receipt is not sent again; it must first go through ResetPrint.
        if (SelectedReceipt.PrintStatus is "printed" or "uncertain")
        {
            Notifier.Warning(
                "Ricevuta già stampata o con esito incerto: controlla la carta; per ristampare usa " +
                "«Stampa incompleta verificata».");
            return;
        }

        await RunAsync(async () =>
        {
            var result = await Api.PostAsync<ReceiptEnvelope>(
                $"api/v1/recharges/receipts/{SelectedReceipt.Id}/print", new { });
            await LoadAsync();
            // The server's print message is preferred when it is present.
            Notifier.Success(result.Receipt.PrintMessage ?? "Ricevuta stampata.");
        });
    }

    [RelayCommand]
    private async Task ResetPrint()
    {
        if (SelectedReceipt is null || !CanPrint)
        {
            return;
        }

        var confirmed = Dialogs.Confirm(
            "Confermi di aver controllato la stampa incompleta sulla Form 200 e che il documento " +
            "sulla cassa è chiuso?\n\nLa ricevuta tornerà stampabile una volta.",
            "Stampa incompleta");
        if (!confirmed)
        {
            return;
        }

        await RunAsync(async () =>
        {
            // The fixed confirmation token is sent only after the dialog above is accepted.
            await Api.PostAsync<ReceiptEnvelope>(
                $"api/v1/recharges/receipts/{SelectedReceipt.Id}/reset-print",
                new { confirmation = "STAMPA_INCOMPLETA_VERIFICATA" });
            await LoadAsync();
        }, "Ricevuta pronta per un nuovo tentativo di stampa.");
    }

    // Incasso della ricarica appena fatta sul portale: vendita legata alla ricevuta,
    // con una chiave derivata dalla ricevuta stessa per evitare incassi doppi.
    [RelayCommand]
    private async Task RegisterIncome()
    {
        if (SelectedReceipt is null || !CanRegisterIncome)
        {
            return;
        }

        var answer = System.Windows.MessageBox.Show(
            $"Incasso di {Money.Format(SelectedReceipt.AmountCents)} per la ricarica " +
            $"{SelectedReceipt.Description} ({SelectedReceipt.Phone}).\n\n" +
            "Sì = contanti · No = carta/bancomat",
            "Registra incasso",
            System.Windows.MessageBoxButton.YesNoCancel,
            System.Windows.MessageBoxImage.Question);
        // Yes is cash and No is card; Cancel or closing the dialog registers nothing.
        if (answer is not (System.Windows.MessageBoxResult.Yes or System.Windows.MessageBoxResult.No))
        {
            return;
        }

        // Only Yes or No reach this point, so anything that is not Yes is card.
        var method = answer == System.Windows.MessageBoxResult.Yes ? "contanti" : "carta";

        await RunAsync(async () =>
        {
            // A single line with quantity 1, no discount and the receipt amount as unit price, so
            // the line total matches the single payment: a 1500-cent receipt gives 1 × 1500 and a
            // payment of 1500.
            var line = new SaleLineRequest(
                ProductId: null,
                SerialUnitId: null,
                Description: $"Ricarica {SelectedReceipt.Description} · " +
                             $"{SelectedReceipt.Phone} · Kolme {SelectedReceipt.ExternalId}",
                Kind: "ricarica",
                Quantity: 1d,
                UnitPriceCents: SelectedReceipt.AmountCents,
                DiscountCents: 0L,
                VatCode: "NS74");
            // The key is built from the receipt id, so receipt 42 yields "kolme-income:42" on
            // every attempt for that receipt.
            var request = new SaleCreateRequest(
                SiteCode: SiteCode,
                CustomerId: null,
                DocumentType: "vendita_banco",
                Lines: [line],
                DiscountCents: 0L,
                Payments: [new PaymentRequest(method, SelectedReceipt.AmountCents, null)],
                Notes: "Ricarica Kolme " + SelectedReceipt.ExternalId,
                IdempotencyKey: "kolme-income:" + SelectedReceipt.Id,
                RepairId: null,
                RequestFiscalPrint: false,
                Telecom: null,
                PosRequestId: null,
                RechargeReceiptId: SelectedReceipt.Id);
            var sale = await Api.PostAsync<SaleDto>("api/v1/sales", request);
            // After the reload, CanRegisterIncome turns false if the refreshed receipt carries a
            // SaleId.
            await LoadAsync();
            Notifier.Success("Incasso registrato: vendita " + sale.DisplayNumber + ".");
        });
    }

    /// <summary>
    /// Private records that give the shapes of the server's JSON envelopes for sessions, polls and
    /// receipts.
    /// </summary>
    private sealed record SessionEnvelope(RechargeSessionDto Session);
    private sealed record SessionState(RechargeSessionDto Session, RechargeReceiptDto? Receipt);
    private sealed record ReceiptEnvelope(RechargeReceiptDto Receipt);
}
