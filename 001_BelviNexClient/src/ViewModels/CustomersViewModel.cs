/*
 * Drives a customer screen: searching customers, showing the selected customer's sales and
 * repairs, creating and editing customers with a duplicate check before saving, merging two
 * customers, and passing the selection to the repair and sale screens. A sequence counter ensures
 * that only the latest search response replaces Results. Changing Selected starts a history load,
 * and its results are dropped if the selection has moved on by the time they arrive. Save and
 * Merge both rerun the search and then reselect the affected customer, falling back to the record
 * the server returned.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Security;
namespace BelviNex.Client.ViewModels;
public sealed partial class CustomersViewModel(AppServices app) : ViewModelBase(app), INavigationAware, IChangeAware
{
    public ObservableCollection<CustomerDto> Results { get; } = new();
    public ObservableCollection<CustomerDuplicateDto> Duplicates { get; } = new();
    public ObservableCollection<SaleDto> Sales { get; } = new();
    public ObservableCollection<RepairDto> Repairs { get; } = new();
    public IReadOnlyList<Choice> Kinds { get; } = Choice.From(CustomerKinds.All);
    [ObservableProperty] private string _query = "";
    [ObservableProperty] private bool _includeInactive;
    [ObservableProperty] private int _total;
    [ObservableProperty] private CustomerDto? _selected;
    [ObservableProperty] private CustomerDraft? _draft;
    [ObservableProperty] private CustomerDto? _mergeTarget;
    /// <summary>
    /// Incremented on every search. A response whose captured value no longer matches is discarded,
    /// so a slow earlier search cannot overwrite a later one.
    /// </summary>
    private int _searchSequence;

    public bool HasSelection => Selected is not null;
    public bool IsEditing => Draft is not null;
    public bool CanEdit => Can(Permission.CustomersEdit);
    public bool CanMerge => Can(Permission.CustomersEdit);

    public void OnNavigatedTo()
    {
        // Permissions can change between visits, so the CanEdit and CanMerge bindings are
        // refreshed on each navigation. A search runs only when the list is still empty.
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanMerge));
        if (Results.Count == 0) _ = SearchAsync();
    }
    public void OnChange(ChangeEventDto change) { if (change.Entity == "customer") _ = SearchAsync(); }

    [RelayCommand]
    private Task Search() => SearchAsync();

    private async Task SearchAsync()
    {
        var sequence = ++_searchSequence;
        await RunAsync(async () =>
        {
            // Example: IncludeInactive false and Query " rossi " give
            // "api/v1/customers?pageSize=200&includeInactive=false&q=rossi". bool.ToString yields
            // "False", which is why it is lowercased.
            var query = $"api/v1/customers?pageSize=200&includeInactive={IncludeInactive.ToString().ToLowerInvariant()}" + (string.IsNullOrWhiteSpace(Query) ? "" : $"&q={Uri.EscapeDataString(Query.Trim())}");
            var page = await Api.GetAllPagesAsync<CustomerDto>(query);
            if (sequence != _searchSequence) return;
            // The selection is kept by Id because the reloaded items are new objects. If that
            // customer is no longer in the results, Selected becomes null, which clears the
            // history lists.
            var keep = Selected?.Id;
            Replace(Results, page.Items);
            Total = page.Total;
            if (keep is not null) Selected = Results.FirstOrDefault(c => c.Id == keep);
        }, null, true);
    }

    partial void OnSelectedChanged(CustomerDto? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        // History is loaded without being awaited; a quick change of selection can start two
        // loads, and only a load for the customer still selected fills the lists.
        if (value is not null) _ = LoadHistoryAsync(value.Id); else { Sales.Clear(); Repairs.Clear(); }
    }
    partial void OnDraftChanged(CustomerDraft? value) => OnPropertyChanged(nameof(IsEditing));

    private async Task LoadHistoryAsync(long customerId)
    {
        try
        {
            var sales = (await Api.GetAllPagesAsync<SaleDto>($"api/v1/sales?customerId={customerId}&pageSize=50")).Items;
            // The selection is checked after each request. As a result, sales can already be shown
            // while the repairs for the same customer are still loading.
            if (Selected?.Id != customerId) return;
            Replace(Sales, sales);
            var repairs = (await Api.GetAllPagesAsync<RepairDto>($"api/v1/repairs?customerId={customerId}&activeOnly=false&pageSize=50")).Items;
            if (Selected?.Id != customerId) return;
            Replace(Repairs, repairs);
        }
        catch (ApiException) { /* la scheda resta utilizzabile anche senza lo storico */ }
    }

    /// <summary>
    /// A new draft defaults to the first kind and clears any duplicate warnings left over from an
    /// earlier save.
    /// </summary>
    [RelayCommand] private void New() { if (CanEdit) { Draft = new CustomerDraft { Kind = Kinds[0] }; Duplicates.Clear(); } }
    [RelayCommand] private void Edit() { if (Selected is not null && CanEdit) { Draft = CustomerDraft.From(Selected, Kinds); Duplicates.Clear(); } }
    [RelayCommand] private void CancelEdit() => Draft = null;

    [RelayCommand]
    private async Task Save()
    {
        if (Draft is null) return;
        var request = Draft.ToRequest();
        // Only the name is validated locally; an empty name stops here, before any server call.
        if (string.IsNullOrWhiteSpace(request.Name)) { Error = "Indica il nome del cliente."; Notifier.Error(Error); return; }
        await RunAsync(async () =>
        {
            // When editing, excludeId keeps the customer from matching itself. If the user
            // declines the confirmation, the draft stays open and the duplicates remain listed.
            var duplicates = await Api.PostAsync<List<CustomerDuplicateDto>>("api/v1/customers/duplicates" + (Draft.Id is null ? "" : $"?excludeId={Draft.Id}"), request);
            Replace(Duplicates, duplicates);
            // The message names at most three duplicates, even when more are found.
            if (duplicates.Count > 0 && !Dialogs.Confirm($"Trovati {duplicates.Count} possibili duplicati ({string.Join("; ", duplicates.Take(3).Select(d => d.Name + " – " + d.Reason))}). Salvare comunque?", "Possibile duplicato")) return;
            var saved = Draft.Id is null ? await Api.PostAsync<CustomerDto>("api/v1/customers", request) : await Api.PutAsync<CustomerDto>($"api/v1/customers/{Draft.Id}", request);
            Draft = null;
            await SearchAsync();
            // If the current filter hides the saved customer, the returned DTO is selected
            // instead, so the customer still stays selected.
            Selected = Results.FirstOrDefault(c => c.Id == saved.Id) ?? saved;
            Notifier.Success("Cliente salvato.");
        }, null, false);
    }

    [RelayCommand]
    private async Task Merge()
    {
        // MergeTarget is merged into Selected, which is the customer kept. Choosing the same
        // customer on both sides is refused.
        if (Selected is null || MergeTarget is null || Selected.Id == MergeTarget.Id) { Notifier.Warning("Seleziona il cliente da conservare e, nell'elenco a destra, quello da unire."); return; }
        if (!Dialogs.Confirm($"Unire «{MergeTarget.Name}» in «{Selected.Name}»? Vendite e riparazioni passano al cliente conservato; l'operazione resta nel registro.", "Unione clienti")) return;
        await RunAsync(async () =>
        {
            var merged = await Api.PostAsync<CustomerDto>($"api/v1/customers/{Selected.Id}/merge/{MergeTarget.Id}");
            // Cleared before the refresh so that the old target is not left selected for another
            // merge.
            MergeTarget = null;
            await SearchAsync();
            Selected = Results.FirstOrDefault(c => c.Id == merged.Id) ?? merged;
        }, "Clienti uniti.", false);
    }

    /// <summary>Apre un nuovo ordine di riparazione per il cliente selezionato.</summary>
    [RelayCommand]
    private void NewRepair()
    {
        if (Selected is null) return;
        var repairs = Shell.NavigateTo<RepairsViewModel>();
        repairs.NewCommand.Execute(null);                    // crea la bozza nel suo modulo
        // The customer is assigned only if running the command actually produced a draft.
        if (repairs.Draft is not null) repairs.Draft.Customer = Selected;
    }

    /// <summary>Apre una nuova vendita per il cliente selezionato.</summary>
    [RelayCommand]
    private void NewSale()
    {
        if (Selected is null) return;
        var sales = Shell.NavigateTo<SalesViewModel>();
        // Unlike NewRepair, the customer is set directly on the sale screen, with no draft step.
        sales.Customer = Selected;
        sales.SelectedTab = 0;
    }
}
