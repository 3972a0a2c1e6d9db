/*
 * Drives a screen that sends customer lookups and activation preparations for an external carrier
 * portal through the app's HTTP API, then reads back their results and history. Load refreshes
 * agents, lookups and activations and restores each current selection by id. The commands post a
 * request and then call Load, so the new record can be selected. Search and PrepareActivation keep
 * one idempotency key while their request fingerprint stays the same, so retrying after a failure
 * posts the same key again. Selecting a lookup turns its JSON result into Details and Offers, and
 * selecting an activation fetches its timeline.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

/// <summary>
/// Tutte le chiamate al portale esterno restano nel processo Gateway
/// installato sul Windows autorizzato: qui si fanno soltanto richieste e disposizioni.
/// </summary>
public sealed partial class ConnectorsViewModel(AppServices app) : ViewModelBase(app), INavigationAware
{
    /// <summary>
    /// The Code of the selected entry is sent as the portal code in lookup requests and is part of
    /// the lookup fingerprint.
    /// </summary>
    public IReadOnlyList<Choice> Portals { get; } =
    [
        new("vodafone-next", "Vodafone Next"),
        new("wind-ng-pos", "WindTre NG POS"),
    ];

    public IReadOnlyList<Choice> ScanModes { get; } =
    [
        new("offers", "Offerte"),
        new("devices", "Dispositivi Next"),
    ];
    /// <summary>
    /// The "completa" mode is offered only to users with TerminalsManage; others can only pick
    /// "standard".
    /// </summary>
    public IReadOnlyList<string> Modes => Can(Permission.TerminalsManage) ? ["standard", "completa"] : ["standard"];

    /// <summary>
    /// A null Value means the customer's choice has not been recorded yet. PrepareActivation
    /// refuses to continue while any of the three choices is null or has a null Value.
    /// </summary>
    public IReadOnlyList<Consent> Consents { get; } =
    [
        new(null, "Scelta da registrare"),
        new(false, "Non acconsente"),
        new(true, "Acconsente"),
    ];

    public ObservableCollection<ConnectorAgentDto> Agents { get; } = [];

    public ObservableCollection<ConnectorLookupDto> Lookups { get; } = [];

    public ObservableCollection<ConnectorActivationDto> Activations { get; } = [];

    /// <summary>
    /// Nothing here loads Offers from the server. OnLookupChanged fills it from the selected
    /// lookup's result.
    /// </summary>
    public ObservableCollection<PortalOffer> Offers { get; } = [];

    public ObservableCollection<Detail> Details { get; } = [];

    /// <summary>
    /// Each entry is a display string built from one history event: local time, stage, then the
    /// reason, or the status when there is no reason.
    /// </summary>
    public ObservableCollection<string> Timeline { get; } = [];

    [ObservableProperty] public partial Choice Portal { get; set; } = new("vodafone-next", "Vodafone Next");

    [ObservableProperty] public partial Choice ScanMode { get; set; } = new("offers", "Offerte");

    [ObservableProperty] public partial string Query { get; set; } = "";

    [ObservableProperty] public partial ConnectorLookupDto? Lookup { get; set; }

    [ObservableProperty] public partial ConnectorActivationDto? Activation { get; set; }

    [ObservableProperty] public partial ConnectorAgentDto? Agent { get; set; }

    [ObservableProperty] public partial PortalOffer? Offer { get; set; }

    [ObservableProperty] public partial string Iccid { get; set; } = "";

    [ObservableProperty] public partial string Phone { get; set; } = "";

    [ObservableProperty] public partial string Email { get; set; } = "";

    [ObservableProperty] public partial string Mode { get; set; } = "standard";

    [ObservableProperty] public partial Consent? Commercial { get; set; }

    [ObservableProperty] public partial Consent? Profiling { get; set; }

    [ObservableProperty] public partial Consent? Location { get; set; }

    [ObservableProperty] public partial string AgentId { get; set; } = "";

    [ObservableProperty] public partial string DeviceName { get; set; } = "";

    [ObservableProperty] public partial bool AllowActivations { get; set; }

    [ObservableProperty] public partial string Credential { get; set; } = "";

    [ObservableProperty] public partial string CountSummary { get; set; } = "";

    public bool CanManage => Can(Permission.TerminalsManage);

    /// <summary>
    /// Clears any enrollment key that is still on screen when the user comes back, then starts a
    /// refresh without awaiting it.
    /// </summary>
    public void OnNavigatedTo()
    {
        Credential = "";
        _ = Reload();
    }

    /// <summary>
    /// Guards against overlapping Load runs. A call made while another is running returns at once
    /// without refreshing anything.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Each fingerprint records the inputs that the matching key was generated for. When the inputs
    /// are unchanged, the same key is posted again.
    /// </summary>
    private string? _lookupKey, _lookupFingerprint, _activationKey, _activationFingerprint;

    [RelayCommand]
    private Task Reload() => RunAsync(Load);

    private async Task Load()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            // The ids are captured before the lists are replaced because the selections are
            // reassigned below. Reassigning Lookup fires OnLookupChanged, which rebuilds Offers
            // and sets Offer to null, so the earlier offer id is needed to restore it afterwards.
            var offerId = Offer?.ApiId;
            var lookupId = Lookup?.Id;
            var activationId = Activation?.Id;
            var agentId = Agent?.AgentId;
            var agents = await Api.GetAsync<List<ConnectorAgentDto>>("api/v1/connectors/agents");
            Replace(Agents, agents);
            Agent = Agents.FirstOrDefault(x => x.AgentId == agentId);
            var searches = await Api.GetAllPagesAsync<ConnectorLookupDto>(
                $"api/v1/native-carriers/portal-customer-lookups?store={SiteCode}");
            Replace(Lookups, searches.Items);
            Lookup = Lookups.FirstOrDefault(x => x.Id == lookupId);
            // This runs after Lookup is reselected, so Offers already holds the offers parsed from
            // the reselected lookup.
            Offer = Offers.FirstOrDefault(x => x.ApiId == offerId);
            var activations = await Api.GetAllPagesAsync<ConnectorActivationDto>(
                $"api/v1/native-carriers/activations?store={SiteCode}");
            Replace(Activations, activations.Items);
            Activation = Activations.FirstOrDefault(x => x.Id == activationId);
            // Items.Count can be smaller than Total. For example, 50 loaded lookups out of 120
            // show as "50 ricerche su 120".
            CountSummary = $"{searches.Items.Count} ricerche su {searches.Total} · "
                           + $"{activations.Items.Count} pratiche su {activations.Total}";
        }
        finally
        {
            _loading = false;
        }
    }

    [RelayCommand]
    private async Task Search()
    {
        // For example, pressing Search twice with the same store, portal, query and mode after a
        // failed post reuses the key. Changing the query creates a new key.
        var fingerprint = $"{SiteCode}|{Portal.Code}|{Query}|{ScanMode.Code}";
        if (fingerprint != _lookupFingerprint)
        {
            _lookupFingerprint = fingerprint;
            _lookupKey = NewIdempotencyKey();
        }
        await RunAsync(async () =>
            {
                var saved = await Api.PostAsync<ConnectorLookupDto>("api/v1/native-carriers/portal-customer-lookups",
                    new ConnectorLookupRequest(SiteCode, Portal.Code, Query, ScanMode.Code, _lookupKey!));
                // After a successful post, clearing the fingerprint means an identical search
                // later gets a fresh key and creates a new lookup.
                _lookupFingerprint = null;
                await Load();
                // Load has just rebuilt Lookups, so the newly saved lookup can be found by its
                // returned id.
                Lookup = Lookups.FirstOrDefault(x => x.Id == saved.Id);
            },
            "Ricerca accodata al PC autorizzato. Aggiorna per leggere l'esito.");
    }

    /// <summary>
    /// The command parameter is a string. Only "true" enables the offer, and any other value,
    /// including null, removes it. The command does nothing without TerminalsManage or without both
    /// a lookup and an offer selected.
    /// </summary>
    [RelayCommand]
    private Task SetStandard(string? enabled)
        => CanManage && Lookup is not null && Offer is not null
            ? RunAsync(() => Api.PostAsync("api/v1/connectors/standard-offers",
                new ConnectorOfferPolicyRequest(Lookup.Id, Offer.ApiId, enabled == "true")),
                enabled == "true"
                    ? "Offerta abilitata alla vendita standard nella sede corrente."
                    : "Offerta rimossa dalla vendita standard.")
            : Task.CompletedTask;

    [RelayCommand]
    private async Task PrepareActivation()
    {
        if (Lookup is null || Offer is null)
        {
            Notifier.Warning("Seleziona una ricerca riuscita e un'offerta mobile letta da Next.");
            return;
        }
        // These checks make the later .Value.Value reads non-null.
        if (Commercial?.Value is null || Profiling?.Value is null || Location?.Value is null)
        {
            Notifier.Warning("Registra tutte e tre le scelte privacy del cliente.");
            return;
        }
        // The dialog shows the raw Iccid, Phone and Email, while the request sends trimmed copies.
        if (!Dialogs.Confirm(
                $"Preparare su Vodafone Next l'offerta {Offer.Title}, SIM {Iccid}, per il cliente della "
                + $"ricerca #{Lookup.Id}?\nCellulare {Phone}, email {Email}.\n"
                + "Nuovo numero, SIM fisica, credito residuo. Il cliente dovrà approvare e firmare; "
                + "documenti, pagamento e conferma finale si completano sul portale."))
            return;

        var fingerprint = $"{Lookup.Id}|{Offer.ApiId}|{Iccid}|{Phone}|{Email}|{Mode}|"
                          + $"{Commercial.Value}|{Profiling.Value}|{Location.Value}";
        if (fingerprint != _activationFingerprint)
        {
            _activationFingerprint = fingerprint;
            _activationKey = NewIdempotencyKey();
        }
        // Confirmed is set to true because this line is only reached after the dialog above was
        // accepted.
        var request = new ConnectorActivationRequest(
            SiteCode, Lookup.Id, Offer.ApiId, Iccid.Trim(), Phone.Trim(), Email.Trim(),
            Commercial.Value.Value, Profiling.Value.Value, Location.Value.Value, Mode, _activationKey!,
            Confirmed: true);

        await RunAsync(async () =>
            {
                var saved = await Api.PostAsync<ConnectorActivationDto>(
                    "api/v1/native-carriers/activations", request);
                // Same rule as in Search: success clears the fingerprint, while a failure keeps
                // the key for a retry.
                _activationFingerprint = null;
                await Load();
                Activation = Activations.FirstOrDefault(x => x.Id == saved.Id);
            },
            "Preparazione richiesta. Segui la pratica e la finestra Next sul PC autorizzato.");
    }

    [RelayCommand]
    private async Task Reconcile(string? outcome)
    {
        // The selection is copied so that the id and version posted below stay the same even if
        // the user picks another activation while the dialogs or the request are running.
        if (Activation is null) return;
        var selected = Activation;
        // Only the "completed" outcome asks for an order reference, and it stops if none is given.
        // Any other outcome posts a null reference and shows the cancellation wording.
        string? reference = outcome == "completed"
            ? Dialogs.Prompt("Ordine verificato", "Riferimento dell'ordine concluso e verificato su Vodafone Next:")
            : null;
        if (outcome == "completed" && string.IsNullOrWhiteSpace(reference)) return;
        var reason = Dialogs.Prompt("Verifica pratica",
            "Descrivi la verifica fatta sul portale e il motivo dell'esito:", multiline: true);
        if (string.IsNullOrWhiteSpace(reason)) return;
        if (!Dialogs.Confirm(outcome == "completed"
                ? "Registrare l'ordine come completato sulla base della verifica effettuata?"
                : "Registrare la pratica come annullata? L'eventuale carrello sul portale va controllato "
                  + "e chiuso manualmente."))
            return;
        await RunAsync(async () =>
            {
                // The idempotency key is built from the activation id and version. Repeating the
                // same reconcile on an unchanged version therefore sends the same key.
                await Api.PostAsync<ConnectorActivationDto>(
                    $"api/v1/native-carriers/activations/{selected.Id}/reconcile",
                    new ConnectorReconcileRequest($"reconcile:{selected.Id}:{selected.Version}",
                        outcome!, reason, reference, selected.Version));
                await Load();
            },
            "Esito registrato nello storico.");
    }

    [RelayCommand]
    private async Task Enroll()
    {
        // Enrollment silently does nothing for users without TerminalsManage.
        if (!CanManage) return;
        await RunAsync(async () =>
            {
                var credential = await Api.PostAsync<ConnectorCredential>("api/v1/connectors/agents",
                    new ConnectorEnrollRequest(AgentId.Trim(), DeviceName.Trim(), SiteCode,
                        "next-gateway", AllowActivations));
                // The returned key is kept in Credential only for display. Navigating back to the
                // screen, revoking an agent or HideCredential clears it.
                Credential = credential.Key;
                await Load();
            },
            "PC autorizzato. Trasferisci la chiave nella configurazione locale del Gateway; viene mostrata una sola volta.");
    }

    [RelayCommand]
    private Task Revoke()
    {
        if (Agent is null || !Dialogs.Confirm($"Revocare l'accesso del PC {Agent.DeviceName}?"))
            return Task.CompletedTask;
        // The id is copied before the async call so a selection change cannot change which agent
        // is revoked. EscapeDataString keeps it a single URL path segment.
        var id = Agent.AgentId;
        return RunAsync(async () =>
            {
                await Api.PostAsync($"api/v1/connectors/agents/{Uri.EscapeDataString(id)}/revoke", new { });
                Credential = "";
                await Load();
            },
            "Agente revocato.");
    }

    [RelayCommand]
    private void HideCredential() => Credential = "";

    /// <summary>
    /// Runs whenever Lookup changes. It clears Offers and Offer first, so an offer from the
    /// previous lookup is never paired with the new one.
    /// </summary>
    partial void OnLookupChanged(ConnectorLookupDto? value)
    {
        Offers.Clear();
        Details.Clear();
        Offer = null;
        if (value?.Result is not { } result) return;
        // Only non-blank string fields are shown, each labelled through FieldLabel. Numbers,
        // objects and nulls are skipped.
        if (result.TryGetProperty("fields", out var fields))
            foreach (var property in fields.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(property.Value.GetString()))
                    Details.Add(new Detail(FieldLabel(property.Name), property.Value.GetString()!));
        if (result.TryGetProperty("services", out var services))
            foreach (var service in services.EnumerateArray())
            {
                // Each service starts with a line row. For example, number "A" and offer "B" give
                // "A · B". When both are missing the row reads " · ".
                Details.Add(new Detail("Linea",
                    Read(service, "number") + " · " + Read(service, "currentOffer")));
                // Unlike the line row, these fields are added only when Read returns non-empty
                // text.
                foreach (var name in (string[])["credit", "simSerial", "imei", "status", "paymentType"])
                {
                    var text = Read(service, name);
                    if (text.Length > 0) Details.Add(new Detail(FieldLabel(name), text));
                }
                if (service.TryGetProperty("counters", out var counters))
                    foreach (var counter in counters.EnumerateArray())
                        Details.Add(new Detail(Read(counter, "label"), Read(counter, "value")));
            }
        // Missing or non-string offer keys become empty strings, so an offer can have an empty
        // ApiId.
        if (result.TryGetProperty("offers", out var offers))
            foreach (var item in offers.EnumerateArray())
                Offers.Add(new PortalOffer(
                    Read(item, "apiId"), Read(item, "title"), Read(item, "category"),
                    Read(item, "priceText"), Read(item, "details")));
    }

    /// <summary>
    /// Runs whenever Activation changes. The history is fetched in the background, and failures are
    /// passed as silent to RunAsync.
    /// </summary>
    partial void OnActivationChanged(ConnectorActivationDto? value)
    {
        Timeline.Clear();
        if (value is null) return;
        var id = value.Id;
        _ = RunAsync(async () =>
        {
            var events = await Api.GetAsync<List<ConnectorEventDto>>(
                $"api/v1/native-carriers/activations/{id}/history");
            // Discards a response that arrives after the user has already selected a different
            // activation, so the timeline always matches the current selection.
            if (Activation?.Id == id)
                Replace(Timeline, events.Select(x => $"{Iso.ToLocalDisplay(x.At, true)} · "
                                                     + $"{x.Stage} · {x.Reason ?? x.Status}"));
        }, null, silent: true);
    }

    /// <summary>
    /// Returns "" when the key is missing or its value is not a JSON string. For example, a numeric
    /// credit gives "" and is then skipped in the service loop.
    /// </summary>
    private static string Read(JsonElement element, string key)
        => element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";

    /// <summary>
    /// Keys with no Italian label are shown under their raw JSON name.
    /// </summary>
    private static string FieldLabel(string key) => key switch
    {
        "fullName" => "Cliente",
        "firstName" => "Nome",
        "lastName" => "Cognome",
        "taxCode" => "Codice fiscale",
        "phone" => "Telefono",
        "email" => "Email",
        "address" => "Indirizzo",
        "city" => "Città",
        "postalCode" => "CAP",
        "province" => "Provincia",
        "birthDate" => "Data di nascita",
        "simSerial" => "ICCID",
        "imei" => "IMEI",
        "credit" => "Credito",
        "status" => "Stato",
        "paymentType" => "Pagamento",
        "externalRef" => "Codice cliente",
        _ => key,
    };

    public sealed record Consent(bool? Value, string Label);

    public sealed record Detail(string Name, string Value);

    /// <summary>
    /// ApiId identifies the offer in policy and activation requests, and Load uses it to restore
    /// the selection.
    /// </summary>
    public sealed record PortalOffer(string ApiId, string Title, string Category, string Price, string Details);
}
