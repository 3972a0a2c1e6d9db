/*
 * Drives a customer search on a carrier portal and the SIM activations that can follow from it.
 * StartLookup posts the query and starts a 1.5-second DispatcherTimer. Each tick runs PollAsync,
 * which refreshes the lookup and any pending activation jobs, and stops the timer once nothing is
 * queued or working. When a lookup reaches found or imported, its live offers are fetched. A found
 * Vodafone Next lookup with a suitable mobile offer opens a pre-activation form, and
 * CreateActivation posts that form. Lookup is the shared state: its change handler re-raises every
 * property derived from it. Activation lists are replaced wholesale, and the selected job is
 * re-picked by Id.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

/// <summary>
/// Front-end della ricerca cliente: l'utente inserisce il CF (o il telefono),
/// il PC con il connettore interroga il portale e le offerte tornano al
/// gestionale come schede da attivare. Il gestionale non parla mai con il portale.
/// </summary>
public sealed partial class PortalsViewModel : ViewModelBase, INavigationAware
{
    /// <summary>
    /// Code/label pairs. Index 0 becomes the default in the constructor, Portal.Code is sent in the
    /// lookup request, and CanActivate compares Lookup.Portal with the "vodafone-next" code.
    /// </summary>
    public IReadOnlyList<Choice> PortalChoices { get; } =
        [new("wind-ng-pos", "WindTre NG POS"), new("vodafone-next", "Vodafone Next")];

    /// <summary>
    /// Index 0 is the default mode; ScanMode.Code is sent with each lookup request.
    /// </summary>
    public IReadOnlyList<Choice> ScanModes { get; } =
        [new("offers", "Offerte"), new("devices", "Device (solo Next)")];

    // Stato sulla rete connesse/non connesse dei PC connettore.
    public ObservableCollection<LegacyConnectorAgentDto> Agents { get; } = new();
    public ObservableCollection<ConnectorPortalConnectionDto> Connections { get; } = new();

    public ObservableCollection<PortalServiceDto> Services { get; } = new();
    public ObservableCollection<PortalLiveOfferDto> LiveOffers { get; } = new();
    public ObservableCollection<ActivationJobDto> Activations { get; } = new();
    public ObservableCollection<PortalCustomerDto> PortalCustomers { get; } = new();

    [ObservableProperty] private Choice _portal;
    [ObservableProperty] private Choice _scanMode;
    [ObservableProperty] private string _query = "";
    [ObservableProperty] private string _otpInput = "";
    [ObservableProperty] private string _customerSearch = "";

    [ObservableProperty] private PortalLookupDto? _lookup;
    [ObservableProperty] private PortalLiveOfferDto? _selectedOffer;
    [ObservableProperty] private bool _activationFormVisible;
    [ObservableProperty] private ActivationJobDto? _selectedActivation;

    // Form di pre-attivazione
    [ObservableProperty] private string _iccid = "";
    [ObservableProperty] private string _contactPhone = "";
    [ObservableProperty] private string _contactEmail = "";
    [ObservableProperty] private bool? _privacyCommercial;
    [ObservableProperty] private bool? _privacyProfiling;
    [ObservableProperty] private bool? _privacyLocation;

    /// <summary>
    /// Started after a lookup, activation or open-next request, and stopped inside PollAsync. As a
    /// DispatcherTimer its ticks run on the UI thread, so the ObservableCollections are updated
    /// from there.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(1500) };

    [ObservableProperty] private string _connectorNote = "";

    public PortalsViewModel(AppServices app) : base(app)
    {
        Portal = PortalChoices[0];
        ScanMode = ScanModes[0];
        // The tick handler awaits PollAsync, which catches ApiException itself, so a failed poll
        // is logged instead of escaping the timer event.
        _poll.Tick += async (_, _) => await PollAsync();
    }

    public bool CanEdit => Can(Permission.TelecomEdit);
    public bool IsAdmin => Session.IsAdmin;

    public bool HasLookup => Lookup is not null;
    /// <summary>
    /// These read-only properties have no setters, so bindings learn of changes only through
    /// OnLookupChanged raising them by name.
    /// </summary>
    public bool LookupWorking => Lookup?.Status is "queued" or "working";
    public bool LookupFound => Lookup?.Status is "found" or "imported";
    public bool OtpRequired => Lookup?.OtpRequired == true;

    /// <summary>
    /// Turns server status strings into messages. A null Lookup gives an empty string and an
    /// unknown status is shown verbatim. A "working" status with progress reads, for example,
    /// "Stage · Message (40%)".
    /// </summary>
    public string LookupStatusText => Lookup?.Status switch
    {
        "queued" => "In coda: in attesa che il PC con il connettore prenda la ricerca…",
        "working" => Lookup.Progress is { } progress
            ? $"{progress.Stage} · {progress.Message} ({progress.Percent}%)"
            : "In lavorazione sul PC del portale…",
        "found" => "Cliente trovato sul portale.",
        "imported" => "Cliente trovato e anagrafica importata.",
        "not_found" => "Cliente non trovato sul portale.",
        "login_required" => "Accesso al portale richiesto sul PC autorizzato: effettua il login e ripeti la ricerca.",
        "cancelled" => "Ricerca annullata (sostituita da una nuova ricerca).",
        "error" => "Errore dal connettore: " + (Lookup.Error ?? "non specificato"),
        _ => Lookup?.Status ?? "",
    };

    public string? CustomerSummary
    {
        get
        {
            // Null until the lookup carries a result. Empty contact fields print as a dash through
            // Or, while FullName is printed as it is.
            var result = Lookup?.Result;
            if (result is null) return null;
            var fields = result.Fields;
            return $"{fields.FullName}  ·  CF {Or(fields.TaxCode)}  ·  tel. {Or(fields.Phone)}  ·  {Or(fields.Email)}  ·  {Or(fields.City)}";
        }
    }

    /// <summary>
    /// Every condition must hold: edit permission, a Vodafone Next lookup that found the customer,
    /// and an offer whose category contains "mobile" in any case and whose ApiId is not empty.
    /// </summary>
    public bool CanActivate =>
        CanEdit &&
        SelectedOffer is not null &&
        Lookup?.Portal == "vodafone-next" &&
        LookupFound &&
        (SelectedOffer.Category ?? "").Contains("mobile", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrEmpty(SelectedOffer.ApiId);

    /// <summary>La pratica attende la finalizzazione manuale in NEXT:
    /// il comando è disponibile solo allora.</summary>
    public bool CanOpenNext =>
        SelectedActivation is { Status: "manual", Stage: "WAITING_MANUAL_FINALIZATION" } && CanEdit;

    /// <summary>
    /// Placeholder used by CustomerSummary for null or empty fields.
    /// </summary>
    private static string Or(string? value) => string.IsNullOrEmpty(value) ? "—" : value;

    partial void OnLookupChanged(PortalLookupDto? value)
    {
        // Any new property computed from Lookup must be added to this list, or its bindings will
        // keep showing the old value.
        foreach (var name in new[] { nameof(HasLookup), nameof(LookupWorking), nameof(LookupFound), nameof(OtpRequired), nameof(LookupStatusText), nameof(CustomerSummary), nameof(CanActivate) })
        {
            OnPropertyChanged(name);
        }
        // Services mirrors the current result and becomes empty when Lookup or its Result is null.
        Replace(Services, value?.Result?.Services ?? Array.Empty<PortalServiceDto>());
    }

    partial void OnSelectedOfferChanged(PortalLiveOfferDto? value) => OnPropertyChanged(nameof(CanActivate));

    partial void OnSelectedActivationChanged(ActivationJobDto? value) => OnPropertyChanged(nameof(CanOpenNext));

    public void OnNavigatedTo()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(IsAdmin));
        _ = RefreshAgentsAsync();
        _ = LoadActivationsAsync();
        // Both loads above run without being awaited, so this check sees the Activations list held
        // before the reload. The timer restarts here only when a Lookup exists.
        if (Lookup is not null && (Lookup.Status is "queued" or "working" ||
            Activations.Any(a => a.Status is "queued" or "working")))
        {
            _poll.Start();
        }
    }

    [RelayCommand]
    private async Task RefreshAgents()
    {
        await RefreshAgentsAsync();
        await LoadActivationsAsync();
    }

    private async Task RefreshAgentsAsync()
    {
        await RunAsync(async () =>
        {
            var snapshot = await Api.GetAsync<ConnectorSnapshotDto>("api/v1/carriers/portals");
            Replace(Agents, snapshot.Agents);
            Replace(Connections, snapshot.Connections);

            // The gateway agent is recognised by its exact Browser string, and any other online
            // agent counts as the portal extension. With no agents at all, an install hint
            // replaces the status line.
            bool gateway = snapshot.Agents.Any(a => a.Online && a.Browser == "ELRAVIA Next Gateway");
            bool extension = snapshot.Agents.Any(a => a.Online && a.Browser != "ELRAVIA Next Gateway");
            ConnectorNote = snapshot.Agents.Count == 0
                ? "Nessun connettore collegato: installa l'estensione Chrome sul PC dei portali e il Gateway Next sul PC Vodafone (Impostazioni → Connettori per chiave e indirizzo)."
                : $"Gateway Next {(gateway ? "in linea" : "non in linea")} · estensione portali {(extension ? "in linea" : "non in linea")}. Le ricerche vengono assegnate all'agente della sede entro pochi secondi.";
        }, quiet: true);
    }

    private async Task LoadActivationsAsync()
    {
        await RunAsync(async () =>
        {
            // The id is kept because Replace swaps in new instances, and the old selected object
            // would no longer belong to the list.
            long? current = SelectedActivation?.Id;
            Replace(Activations,
                await Api.GetAsync<List<ActivationJobDto>>("api/v1/carriers/activations"));
            if (current is not null)
            {
                SelectedActivation = Activations.FirstOrDefault(a => a.Id == current);
            }
        }, quiet: true);
    }

    [RelayCommand]
    private async Task StartLookup()
    {
        if (!CanEdit) return;
        var query = Query.Trim();
        // Input shorter than 7 characters after trimming triggers a warning and no request is
        // sent.
        if (query.Length < 7)
        {
            Notifier.Warning("Inserisci un codice fiscale completo oppure un numero di telefono.");
            return;
        }
        // Polling starts only when RunAsync reports success, so a rejected request leaves the
        // timer idle.
        if (await RunAsync(async () =>
        {
            // Offers, selection and form are cleared before the new request, so offers from a
            // previous customer cannot stay selected for activation.
            LiveOffers.Clear();
            SelectedOffer = null;
            ActivationFormVisible = false;
            Lookup = await Api.PostAsync<PortalLookupDto>("api/v1/carriers/portal-customer-lookups",
                new PortalLookupRequest(null, Portal.Code, query, ScanMode.Code));
        }, quiet: false))
        {
            _poll.Start();
        }
    }

    private async Task PollAsync()
    {
        try
        {
            // The pattern captures the previous lookup, so its Id is still used after Lookup is
            // reassigned below.
            if (Lookup is { Status: "queued" or "working" } lookup)
            {
                Lookup = await Api.GetAsync<PortalLookupDto>($"api/v1/carriers/portal-customer-lookups/{lookup.Id}");
                // Offers are fetched and notified only on the tick where the status becomes found
                // or imported. Later ticks skip lookups that are no longer queued or working, so
                // this happens once per lookup. The warning branch below fires once in the same
                // way.
                if (Lookup.Status is "found" or "imported")
                {
                    var offers = await Api.GetAsync<PortalLiveOffersDto>(
                        $"api/v1/carriers/live-offers?lookupId={lookup.Id}");
                    Replace(LiveOffers, offers.Offers);
                    Notifier.Success($"Cliente trovato su {Portal.Label}: {LiveOffers.Count} offerte lette.");
                }
                else if (Lookup.Status is "not_found" or "login_required" or "error")
                {
                    Notifier.Warning(LookupStatusText);
                }
            }
            // Jobs in "manual" are also refreshed while the timer runs. Each job whose stage
            // differs from the copy already held gets one notification, and jobs not yet in the
            // list produce none.
            if (Activations.Any(a => a.Status is "queued" or "working" or "manual"))
            {
                var current = SelectedActivation;
                var jobs = await Api.GetAsync<List<ActivationJobDto>>("api/v1/carriers/activations");
                foreach (var job in jobs)
                {
                    var existing = Activations.FirstOrDefault(a => a.Id == job.Id);
                    if (existing is not null && existing.Stage != job.Stage)
                    {
                        Notifier.Info($"Pratica NEXT #{job.Id}: {StageLabel(job.Stage)}");
                    }
                }
                Replace(Activations, jobs);
                if (current is not null)
                {
                    SelectedActivation = Activations.FirstOrDefault(a => a.Id == current.Id);
                }
            }
            // The stop condition ignores "manual". For example, a found lookup plus one manual job
            // stops the timer on this tick.
            if (Lookup?.Status is not ("queued" or "working") &&
                !Activations.Any(a => a.Status is "queued" or "working"))
            {
                _poll.Stop();
            }
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught. It is logged locally without a notification, and the
            // timer keeps running so the next tick retries.
            App.Diagnostics.Local("portali", ex.Message);
        }
    }

    /// <summary>
    /// Maps activation stage codes to labels, and unknown codes are returned unchanged.
    /// </summary>
    public static string StageLabel(string stage) => stage switch
    {
        "QUEUED" => "in coda",
        "PREPARING" => "preparazione",
        "CART_CREATED" => "carrello creato",
        "CHECKOUT_READY" => "checkout pronto",
        "SIM_ASSIGNED" => "SIM associata",
        "WAITING_CUSTOMER_APPROVAL" => "in attesa dell'approvazione del cliente (SMS)",
        "CUSTOMER_APPROVED" => "riepilogo approvato dal cliente",
        "WAITING_CONTRACT_SIGNATURE" => "in attesa della firma (OTP)",
        "CONTRACT_SIGNED" => "contratto firmato",
        "WAITING_MANUAL_FINALIZATION" => "da completare manualmente in NEXT (documenti, pagamento, conferma)",
        "COMPLETED" => "completata",
        "REVIEW_REQUIRED" => "VERIFICA RICHIESTA: operazione interrotta durante una scrittura, controllare il carrello in NEXT",
        "ERROR" => "errore",
        "CANCELLED" => "annullata",
        _ => stage,
    };

    [RelayCommand]
    private async Task SubmitOtp()
    {
        // OTP submission requires admin rights, unlike the other commands, which check CanEdit.
        if (Lookup is null || !IsAdmin) return;
        var code = OtpInput.Trim();
        // Codes shorter than 4 characters after trimming are refused.
        if (code.Length < 4)
        {
            Notifier.Warning("Inserisci il codice OTP completo.");
            return;
        }
        if (await RunAsync(async () =>
            await Api.PostAsync<object>($"api/v1/carriers/portal-customer-lookups/{Lookup.Id}/otp",
                new OtpSubmitRequest(code)),
            successMessage: "Codice OTP inviato al PC certificato."))
        {
            // The field is cleared only after a successful send, so a failed send keeps the typed
            // code.
            OtpInput = "";
        }
    }

    [RelayCommand]
    private async Task ImportCustomer()
    {
        if (Lookup is null || !LookupFound || !CanEdit) return;
        await RunAsync(async () =>
        {
            var result = await Api.PostAsync<PortalCustomerImportDto>(
                $"api/v1/carriers/portal-customer-lookups/{Lookup.Id}/import", new { });
            // The lookup is re-read after import so its new status reaches the derived properties
            // through OnLookupChanged.
            Lookup = await Api.GetAsync<PortalLookupDto>($"api/v1/carriers/portal-customer-lookups/{Lookup.Id}");
            Notifier.Success(result.LinkedCustomerId is { } id
                ? $"Anagrafica importata e collegata al cliente n. {id}."
                : "Anagrafica del portale importata (nessun cliente del gestionale corrispondente: creane uno dalla sezione Clienti se serve).");
        });
    }

    [RelayCommand]
    private async Task SearchPortalCustomers()
    {
        await RunAsync(async () =>
        {
            // Blank input lists portal customers without a filter. Otherwise the trimmed text is
            // URL-escaped and sent as q.
            Replace(PortalCustomers, await Api.GetAsync<List<PortalCustomerDto>>(
                "api/v1/carriers/portal-customers" + (string.IsNullOrWhiteSpace(CustomerSearch) ? "" : "?q=" + Uri.EscapeDataString(CustomerSearch.Trim()))));
        }, quiet: true);
    }

    [RelayCommand]
    private void BeginActivation()
    {
        // Contacts are prefilled from the portal result. The privacy choices are reset to null so
        // each must be answered again, because CreateActivation rejects nulls.
        if (!CanActivate || Lookup?.Result is null) return;
        ContactPhone = Lookup.Result.Fields.Phone;
        ContactEmail = Lookup.Result.Fields.Email;
        Iccid = "";
        PrivacyLocation = PrivacyProfiling = PrivacyCommercial = null;
        ActivationFormVisible = true;
    }

    [RelayCommand]
    private void CancelActivationForm() => ActivationFormVisible = false;

    [RelayCommand]
    private async Task CreateActivation()
    {
        if (!CanActivate || Lookup is null || SelectedOffer is null) return;
        // Scanned input is normalised before the ICCID check.
        var iccid = Core.Logic.BarcodeInput.Normalize(Iccid);
        if (!Core.Logic.PortalText.IsIccid(iccid))
        {
            Notifier.Warning("Scansiona un ICCID SIM valido (19-22 cifre, inizia con 89).");
            return;
        }
        // Null means the customer was not asked, so each consent must be explicitly true or false
        // before anything is sent.
        if (PrivacyCommercial is null || PrivacyProfiling is null || PrivacyLocation is null)
        {
            Notifier.Warning("Registra la scelta del cliente per tutti e tre i consensi privacy (sì o no), senza presumerla.");
            return;
        }
        // Declining only returns, so the form stays open with its values.
        if (!Dialogs.Confirm($"Avviare la pratica NEXT per l'offerta «{SelectedOffer.Title}»?\n\nIl Gateway sul PC Vodafone creerà carrello e checkout UNA sola volta e invierà al cliente il link di approvazione via SMS al {ContactPhone}.", "Attivazione nuova SIM"))
        {
            return;
        }
        if (await RunAsync(async () =>
        {
            var job = await Api.PostAsync<ActivationJobDto>("api/v1/carriers/activations",
                new ActivationCreateRequest(null, Lookup.Id, SelectedOffer.Id, iccid, ContactPhone.Trim(), ContactEmail.Trim(),
                    PrivacyCommercial, PrivacyProfiling, PrivacyLocation, TelecomCaseId: null));
            ActivationFormVisible = false;
            // The list is reloaded and the new job selected by Id so its stage shows at once. The
            // timer starts only if this whole block succeeded.
            await LoadActivationsAsync();
            SelectedActivation = Activations.FirstOrDefault(a => a.Id == job.Id);
        }, successMessage: "Pratica accodata: in attesa del Gateway NEXT."))
        {
            _poll.Start();
        }
    }

    [RelayCommand]
    private async Task OpenNext()
    {
        // Allowed only while the selected job is manual at WAITING_MANUAL_FINALIZATION.
        if (SelectedActivation is null || !CanOpenNext) return;
        await RunAsync(async () => await Api.PostAsync<object>(
                $"api/v1/carriers/activations/{SelectedActivation.Id}/open-next", new { }),
            successMessage: "Comando inviato al Gateway: l'ordine viene riaperto in NEXT sul PC Vodafone.");
        // The timer restarts whatever RunAsync returned. PollAsync stops it again on the next tick
        // if nothing is queued or working.
        _poll.Start();
    }

    [RelayCommand]
    private void OpenCheckout()
    {
        // Nothing happens when no job is selected or it has no checkout URL.
        if (!string.IsNullOrEmpty(SelectedActivation?.CheckoutUrl))
        {
            Dialogs.OpenUrl(SelectedActivation.CheckoutUrl);
        }
    }
}
