/*
 * Backs the telecom carrier screen, which has activation cases, carrier offers, commission
 * summaries, customer lookup and SIM scanning. The case list, offers, portals and commissions are
 * loaded on navigation and refreshed by change events. Editing goes through one `Draft`, which is
 * created by New or Edit and cleared by Save, CancelEdit or AddToCheckout. While a draft exists,
 * the app's busy check reports unsaved work. A counter discards case-search responses that a newer
 * search has overtaken. A pending commission request keeps its idempotency key and ledger version
 * across retries.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

/// <summary>Gestori telecom: pratiche di attivazione e compensi.</summary>
public sealed partial class TelecomViewModel : ViewModelBase, INavigationAware, IChangeAware
{
    /// <summary>
    /// Each load replaces this list in full, and `Selected` is then matched again by Id.
    /// </summary>
    public ObservableCollection<TelecomCaseDto> Cases { get; } = [];
    public ObservableCollection<TelecomOfferDto> Offers { get; } = [];
    public ObservableCollection<CustomerDto> CustomerResults { get; } = [];
    public ObservableCollection<CommissionSummaryDto> Commissions { get; } = [];
    public PortalsViewModel PortalsPanel { get; }

    public TelecomFollowUpsViewModel FollowUps { get; }

    /// <summary>
    /// Switches to tab 1 before opening the follow-ups for the selected case. It does nothing when
    /// no case is selected or the user lacks edit permission.
    /// </summary>
    [RelayCommand]
    private async Task ConfigureFollowUp()
    {
        if (Selected is null || !CanEdit)
        {
            return;
        }

        SelectedTab = 1;
        await FollowUps.OpenAsync(Selected.Id);
    }

    /// <summary>Portali gestori, letti dalle impostazioni.</summary>
    public ObservableCollection<Portal> Portals { get; } = [];

    /// <summary>Gestori telecom proposti nelle pratiche e nelle offerte.</summary>
    public IReadOnlyList<string> Carriers { get; } = ["Vodafone", "WindTre", "Iliad", "TIM", "Fastweb", "Kena", "ho.", "Very Mobile", "PosteMobile", "Sky", "Altro"];

    /// <summary>
    /// The first entry of each list is the default for a new draft in New.
    /// </summary>
    public IReadOnlyList<Choice> Kinds { get; } = Choice.From(TelecomKinds.All);
    public IReadOnlyList<Choice> Operations { get; } = Choice.From(TelecomOperations.All);
    public IReadOnlyList<Choice> Statuses { get; } = Choice.From(TelecomCaseStatus.All);

    /// <summary>Filtro di stato per la lista: vuoto = tutte le pratiche.</summary>
    public IReadOnlyList<Choice> StatusFilters { get; } =
        new[] { new Choice("", "Tutti gli stati") }.Concat(Choice.From(TelecomCaseStatus.All)).ToList();

    /// <summary>
    /// These codes are passed to `TelecomCaseDraft.From` when an existing case is edited.
    /// </summary>
    public IReadOnlyList<Choice> PaymentChoices { get; } = Choice.From(["contanti", "carta", "bancomat", "bonifico", "rid", "carta_credito_cliente"]);

    /// <summary>Tab selezionata: 1 = Ricorrenze.</summary>
    [ObservableProperty]
    private int _selectedTab;

    /// <summary>Filtro di stato: vuoto = tutte le pratiche.</summary>
    [ObservableProperty]
    private Choice _statusFilter;

    /// <summary>
    /// `HasSelection` is notified together with this property, so bindings on it refresh when the
    /// selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private TelecomCaseDto? _selected;

    /// <summary>
    /// A non-null draft means editing is in progress. The busy check registered in the constructor
    /// reads this field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing))]
    private TelecomCaseDraft? _draft;
    [ObservableProperty] private string _query = "";
    /// <summary>Ultima richiesta avviata, perché i risultati vecchi non sovrascrivano quelli nuovi.</summary>
    private int _casesSequence;
    [ObservableProperty] private string _customerQuery = "";

    [ObservableProperty]
    private TelecomOfferDto? _selectedOffer;

    // Periodo di competenza dei compensi: dal primo del mese in corso a oggi.
    [ObservableProperty] private string _commissionFrom = "";
    [ObservableProperty] private string _commissionTo = "";
    [ObservableProperty] private string _commissionNote = "";
    /// <summary>
    /// Survives a failed post, so retrying with the same case, action, amount and reference sends
    /// the same key and version again.
    /// </summary>
    CommissionActionRequest? _pendingCommissionAction;
    long? _pendingCommissionCase;

    [ObservableProperty]
    private string _simScan = "";

    public TelecomViewModel(AppServices app) : base(app)
    {
        // Returns a message while a draft exists and null otherwise, so leaving with an unsaved
        // draft can be flagged.
        app.Updates.RegisterBusyCheck("gestori", () => Draft is null ? null : "pratica gestori non salvata");
        PortalsPanel = new PortalsViewModel(app);
        FollowUps = new TelecomFollowUpsViewModel(app);
        // Entry 0 has an empty code, so the first load asks for cases in every status.
        StatusFilter = StatusFilters[0];
        var today = Iso.BusinessToday;
        // Example: on the 17th of a month, the period runs from the 1st to the 17th of that month,
        // in yyyy-MM-dd form.
        CommissionFrom = new DateTime(today.Year, today.Month, 1).ToString("yyyy-MM-dd");
        CommissionTo = today.ToString("yyyy-MM-dd");
    }

    public bool HasSelection => Selected is not null;
    public bool IsEditing => Draft is not null;
    public bool CanEdit => Can(Permission.TelecomEdit);

    public bool CanEditOffers => Can(Permission.TelecomEdit);
    public bool SeesAllCommissions => Can(Permission.TelecomCommissionsAll);

    public void OnNavigatedTo()
    {
        // Permissions can change between visits, so the three permission-based flags are
        // re-announced to the bindings.
        foreach (var property in new[] { nameof(CanEdit), nameof(CanEditOffers), nameof(SeesAllCommissions) })
        {
            OnPropertyChanged(property);
        }
        // Offers, cases and portals are loaded only while their list is empty. Commissions are
        // reloaded on every visit.
        if (Offers.Count == 0)
        {
            _ = LoadOffersAsync();
        }
        if (Cases.Count == 0)
        {
            _ = LoadCasesAsync();
        }
        if (Portals.Count == 0)
        {
            _ = LoadPortalsAsync();
        }
        _ = LoadCommissionsAsync();
    }

    public void OnChange(ChangeEventDto change)
    {
        // Only changes to telecom cases trigger a reload, and they refresh both cases and
        // commissions.
        if (change.Entity == "telecom_case")
        {
            _ = LoadCasesAsync();
            _ = LoadCommissionsAsync();
        }
    }

    private async Task LoadOffersAsync() => await RunAsync(async () =>
    {
        // `bool.ToString` gives "True" or "False", so the value is lowercased for the query
        // string. Inactive offers are requested only for users who can edit offers.
        Replace(Offers, await Api.GetAsync<List<TelecomOfferDto>>($"api/v1/telecom/offers?includeInactive={CanEditOffers.ToString().ToLowerInvariant()}"));
    }, track: true);

    private async Task LoadPortalsAsync()
    {
        // A missing setting leaves the portal list empty.
        var items = await App.SettingAsync<List<Portal>>("telecom.portals");
        Replace(Portals, items ?? []);
    }

    /// <summary>Un portale del gestore: nome esposto, indirizzo e gestore di riferimento.</summary>
    public sealed record Portal(string Name, string Url, string Carrier);

    [RelayCommand]
    private Task Search() => LoadCasesAsync();

    private async Task LoadCasesAsync() => await RunAsync(async () =>
    {
        // Taken before any await, so each call knows whether it is still the latest search.
        var sequence = ++_casesSequence;
        // Paginata e interrogata sul server.
        var path = "api/v1/telecom/cases-page" + (string.IsNullOrEmpty(StatusFilter.Code) ? "?" : $"?status={StatusFilter.Code}&") +
            (string.IsNullOrWhiteSpace(Query) ? "" : $"q={Uri.EscapeDataString(Query.Trim())}");
        // Captured before the request, so the same case can be selected again after the list is
        // replaced.
        var keepId = Selected?.Id;
        // The trailing separator is trimmed from the path. With no filter and no query,
        // "cases-page?" becomes "cases-page". With a status filter and no query, "?status=X&"
        // loses its final "&".
        var page = await Api.GetAllPagesAsync<TelecomCaseDto>(path.TrimEnd('?', '&'));
        // Risposta troppo lenta, già superata da una ricerca più recente: non tocca la lista mentre si scrive.
        if (sequence != _casesSequence)
        {
            return;
        }

        Replace(Cases, page.Items);
        if (keepId.HasValue)
        {
            // If the kept case is not in the new results, `Selected` becomes null.
            Selected = Cases.FirstOrDefault(c => c.Id == keepId);
        }
    }, track: true);

    private async Task LoadCommissionsAsync() => await RunAsync(async () =>
    {
        // Both dates go into the query unescaped, as yyyy-MM-dd strings.
        Replace(Commissions, await Api.GetAsync<List<CommissionSummaryDto>>($"api/v1/telecom/commissions?from={CommissionFrom}&to={CommissionTo}"));
        CommissionNote = "Quote stimate, confermate, pagate e stornate separate. Percentuale congelata alla registrazione di ciascuna pratica; arrotondamento sulla somma del mese per sede e operatore. I valori per singola pratica sono indicativi.";
    }, track: true);

    [RelayCommand]
    private Task ReloadCommissions() => LoadCommissionsAsync();

    [RelayCommand]
    private void New()
    {
        if (!CanEdit)
        {
            return;
        }

        // A new draft has no Id, so Save posts it as a new case.
        Draft = new TelecomCaseDraft
        {
            Kind = Kinds[0],
            Operation = Operations[0],
            Status = Statuses[0],
            Carrier = Carriers[0],
        };
    }

    /// <summary>Nuova pratica gestori per il cliente scelto dall'anagrafica.</summary>
    public void StartCheckout(CustomerDto customer)
    {
        // New returns without a draft when the user lacks edit permission, which is why `Draft` is
        // checked before the customer is set.
        New();
        if (Draft is not null)
        {
            Draft.Customer = customer;
        }
    }

    [RelayCommand]
    private void AddToCheckout()
    {
        // Only unsaved drafts (no Id) can go to the sales cart.
        if (Draft is null || Draft.Id is not null)
        {
            Notifier.Warning("Prepara una nuova pratica per il carrello.");
            return;
        }

        if (Draft.Customer is null)
        {
            Notifier.Warning("Seleziona il cliente dell'utenza.");
            return;
        }

        var upfrontText = Dialogs.Prompt("Incasso utenza", "Importo incassato dal cliente, in euro (es. 35,00):", Draft.UpfrontText);
        // A cancelled prompt, text that does not parse, or a negative amount ends the command
        // without a message.
        if (upfrontText is null || !Money.TryParseCents(upfrontText, out var upfront) || upfront < 0)
        {
            return;
        }

        try
        {
            // `ToRequest` may throw on invalid fields, which the catch below reports. The
            // commission fields are cleared before the request goes to the cart.
            var request = Draft.ToRequest(SiteCode) with { CommissionCents = null, CommissionBaseCents = null };
            App.Navigation.Navigate<SalesViewModel>().AddTelecomToCart(request, Draft.Customer, upfront);
            // The draft is cleared only after the sales screen has accepted the request.
            Draft = null;
        }
        catch (Exception exception)
        {
            Notifier.Error(exception.Message);
        }
    }

    [RelayCommand]
    private async Task ChangeCommission(string action)
    {
        // Only users who see all commissions can change a case's ledger.
        if (Selected is null || !SeesAllCommissions)
        {
            return;
        }

        var amountText = Dialogs.Prompt("Compenso: " + action, "Importo della provvigione del gestore, in euro:");
        if (amountText is null || !Money.TryParseCents(amountText, out var amount) || amount < 0)
        {
            return;
        }

        var reference = Dialogs.Prompt("Rendiconto", "Riferimento del rendiconto, pagamento o storno:");
        if (string.IsNullOrWhiteSpace(reference))
        {
            return;
        }
        var id = Selected.Id;

        await RunAsync(async () =>
        {
            // A fresh request is built only when the case, action, amount or reference differs
            // from the pending one. Otherwise the earlier key and version are reused.
            if (_pendingCommissionCase != id || _pendingCommissionAction is not { } pending ||
                pending.Action != action || pending.AmountCents != amount || pending.Reference != reference)
            {
                // The current ledger version is read and sent with the action.
                var current = await Api.GetAsync<CommissionLedgerDto>($"api/v1/telecom/cases/{id}/ledger");
                _pendingCommissionCase = id;
                _pendingCommissionAction = new CommissionActionRequest(
                    action, amount, reference, NewIdempotencyKey(), current.Version);
            }

            await Api.PostAsync<CommissionLedgerDto>($"api/v1/telecom/cases/{id}/ledger", _pendingCommissionAction);
            // Cleared only after the post succeeds. If the post throws, these lines are skipped
            // and the request stays pending.
            _pendingCommissionAction = null;
            _pendingCommissionCase = null;
            await LoadCommissionsAsync();
        }, success: "Compenso aggiornato; storico conservato.");
    }

    [RelayCommand]
    private void Edit()
    {
        if (Selected is null || !CanEdit)
        {
            return;
        }

        Draft = TelecomCaseDraft.From(Selected, Kinds, Operations, Statuses, PaymentChoices, Offers);
    }

    [RelayCommand]
    private void CancelEdit() => Draft = null;

    [RelayCommand]
    private async Task SearchCustomers()
    {
        var q = CustomerQuery.Trim();
        // Queries shorter than two characters clear the results without a server call.
        if (q.Length < 2)
        {
            CustomerResults.Clear();
            return;
        }

        await RunAsync(async () =>
        {
            var page = await Api.GetAsync<Page<CustomerDto>>($"api/v1/customers?q={Uri.EscapeDataString(q)}&pageSize=20");
            Replace(CustomerResults, page.Items);
        }, track: true);
    }

    [RelayCommand]
    private void PickCustomer(CustomerDto customer)
    {
        if (Draft is null)
        {
            return;
        }

        // Picking a customer also clears the search box and its results.
        Draft.Customer = customer;
        CustomerResults.Clear();
        CustomerQuery = "";
    }

    [RelayCommand]
    private void ScanSim()
    {
        // The scan box is emptied even when there is no draft or the serial is empty.
        var serial = BarcodeInput.Normalize(SimScan);
        SimScan = "";
        if (Draft is null || serial.Length == 0)
        {
            return;
        }

        // A serial outside 18–22 characters or containing non-digits only triggers a warning. It
        // is still stored on the draft.
        if (serial.Length is < 18 or > 22 || !serial.All(char.IsAsciiDigit))
        {
            Notifier.Warning($"«{serial}» non sembra un ICCID (19-20 cifre).");
        }

        Draft.SimSerial = serial;
    }

    [RelayCommand]
    private async Task Save()
    {
        if (Draft is null)
        {
            return;
        }

        // The request is built before RunAsync. A validation failure sets `Error` and notifies the
        // user without contacting the server.
        TelecomCaseUpsertRequest request;
        // Validazione locale prima dell'invio al server.
        try { request = Draft.ToRequest(SiteCode); }
        catch (ValidationException exception) { Error = exception.Message; Notifier.Error(exception.Message); return; }

        await RunAsync(async () =>
        {
            // A draft without an Id is posted as a new case. Otherwise it is put to the existing
            // case's address.
            var saved = Draft.Id is null
                ? await Api.PostAsync<TelecomCaseDto>("api/v1/telecom/cases", request)
                : await Api.PutAsync<TelecomCaseDto>($"api/v1/telecom/cases/{Draft.Id}", request);

            Draft = null;
            await LoadCasesAsync();
            // Prefers the reloaded list entry. If the saved case falls outside the current filter,
            // the server's response is used instead.
            Selected = Cases.FirstOrDefault(c => c.Id == saved.Id) ?? saved;
            await LoadCommissionsAsync();
        }, success: "Pratica salvata.");
    }

    [RelayCommand]
    private async Task SaveOffer()
    {
        if (!CanEditOffers)
        {
            return;
        }

        // Each prompt is prefilled from the selected offer when there is one.
        var carrier = Dialogs.Prompt("Nuova offerta", "Gestore:", SelectedOffer?.Carrier ?? Carriers[0]);
        if (string.IsNullOrWhiteSpace(carrier))
        {
            return;
        }

        var name = Dialogs.Prompt("Nuova offerta", "Nome offerta:", SelectedOffer?.Name);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // The formatted amount has its " €" suffix removed, so the prompt shows just the number.
        var monthlyText = Dialogs.Prompt("Nuova offerta", "Canone mensile (vuoto se non previsto):", SelectedOffer?.MonthlyCents is { } m ? Money.Format(m).Replace(" €", "") : "");
        var commissionText = Dialogs.Prompt("Nuova offerta", "Provvigione per attivazione (vuoto se variabile):", SelectedOffer?.CommissionCents is { } c ? Money.Format(c).Replace(" €", "") : "");
        // Empty or unparsable text becomes null, meaning no monthly fee or a variable commission.
        long? monthlyCents = Money.TryParseCents(monthlyText, out var mc) ? mc : null;
        long? commissionCents = Money.TryParseCents(commissionText, out var cv) ? cv : null;

        await RunAsync(async () =>
        {
            // Always posts to the offers collection, with kind "mobile", active set to true and a
            // null version, even when the prompts were prefilled from a selected offer.
            await Api.PostAsync<TelecomOfferDto>("api/v1/telecom/offers", new TelecomOfferUpsertRequest(
                carrier.Trim(), name.Trim(), "mobile", monthlyCents, null, commissionCents, null, null, null, null, true, null));
            await LoadOffersAsync();
        }, success: "Offerta salvata.");
    }

    [RelayCommand]
    private async Task ToggleOffer()
    {
        if (SelectedOffer is null || !CanEditOffers)
        {
            return;
        }

        var o = SelectedOffer;
        await RunAsync(async () =>
        {
            // Sends back every field of the selected offer unchanged except `Active`, which is
            // flipped, along with its version.
            await Api.PutAsync<TelecomOfferDto>($"api/v1/telecom/offers/{o.Id}", new TelecomOfferUpsertRequest(
                o.Carrier, o.Name, o.Kind, o.MonthlyCents, o.ActivationCents, o.CommissionCents, o.CommissionPercent,
                o.Notes, o.ValidFrom, o.ValidTo, !o.Active, o.Version));
            await LoadOffersAsync();
        }, success: o.Active ? "Offerta disattivata." : "Offerta riattivata.");
    }

    [RelayCommand]
    private void OpenPortal(Portal? portal)
    {
        if (portal is not null)
        {
            Dialogs.OpenUrl(portal.Url);
        }
    }
}
