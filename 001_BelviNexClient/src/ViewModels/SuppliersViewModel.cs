/*
 * Drives the supplier screen: it searches suppliers, shows the products of the selected one, and
 * edits suppliers through a draft. A search runs on a visit while the list is empty, on the Search
 * command and on supplier change events, and it keeps the selection by Id. Each selection starts a
 * product load, and only the latest response of each kind is applied. Saving stores the draft,
 * then refreshes the list and reselects the supplier.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Security;
namespace BelviNex.Client.ViewModels;

public sealed partial class SuppliersViewModel : ViewModelBase, INavigationAware, IChangeAware
{
    public ObservableCollection<SupplierDto> Results { get; } = [];
    public ObservableCollection<ProductDto> Products { get; } = [];
    [ObservableProperty] private bool _includeInactive;
    [ObservableProperty] private SupplierDto? _selected;
    [ObservableProperty] private SupplierDraft? _draft;
    [ObservableProperty] private string _query = "";
    /// <summary>
    /// Each request takes a new number, and its response is applied only if that number is still
    /// the latest, so slower earlier replies are dropped.
    /// </summary>
    private int _searchSequence;
    private int _productsSequence;

    public SuppliersViewModel(AppServices app) : base(app) { }

    public bool HasSelection => Selected is not null;
    public bool IsEditing => Draft is not null;
    public bool CanEdit => Can(Permission.SuppliersEdit);

    partial void OnSelectedChanged(SupplierDto? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        // The load starts without being awaited, and a newer selection makes this one stale.
        if (value is not null) LoadProductsAsync(value);
        else Products.Clear();
    }

    partial void OnDraftChanged(SupplierDraft? value) => OnPropertyChanged(nameof(IsEditing));

    public void OnNavigatedTo()
    {
        // CanEdit is computed from permissions and raises no notification of its own, so it is
        // announced again on each visit.
        OnPropertyChanged(nameof(CanEdit));
        if (Results.Count == 0) SearchAsync();
    }

    public void OnChange(ChangeEventDto change)
    {
        if (change.Entity == "supplier") SearchAsync();
    }

    [RelayCommand]
    private Task Search() => SearchAsync();

    private async Task SearchAsync()
    {
        var sequence = ++_searchSequence;
        await RunAsync(async () =>
        {
            var r = await Api.GetAsync<List<SupplierDto>>($"api/v1/suppliers?includeInactive={IncludeInactive.ToString().ToLowerInvariant()}" +
                (string.IsNullOrWhiteSpace(Query) ? "" : "&q=" + Uri.EscapeDataString(Query.Trim())));
            if (sequence != _searchSequence) return;
            // Results gets new instances, so the selection is restored by Id. It becomes null if
            // the supplier is no longer listed, which also clears Products.
            var id = Selected?.Id;
            Replace(Results, r);
            if (id is not null) Selected = Results.FirstOrDefault(s => s.Id == id);
        }, showBusy: true);
    }

    private async Task LoadProductsAsync(SupplierDto supplier)
    {
        var sequence = ++_productsSequence;
        try
        {
            var page = await Api.GetAsync<Page<ProductDto>>(
                $"api/v1/products?q={Uri.EscapeDataString(supplier.Name)}&pageSize=100&siteCode={SiteCode}");
            if (sequence != _productsSequence) return;
            Replace(Products, page.Items.Where(p => p.SupplierId == supplier.Id));
        }
        catch (ApiException) { }
    }

    [RelayCommand]
    private void New() { if (CanEdit) Draft = new SupplierDraft(); }

    [RelayCommand]
    private void Edit() { if (Selected is not null && CanEdit) Draft = SupplierDraft.From(Selected); }

    [RelayCommand]
    private void CancelEdit() => Draft = null;

    [RelayCommand]
    private async Task Save()
    {
        if (Draft is null) return;
        if (string.IsNullOrWhiteSpace(Draft.Name))
        {
            Notifier.Error(Error = "Indica il nome del fornitore.");
            return;
        }
        var request = Draft.ToRequest();
        await RunAsync(async () =>
        {
            // A draft without an Id is created with POST, and any other draft is updated by Id
            // with PUT.
            var saved = Draft.Id is null
                ? await Api.PostAsync<SupplierDto>("api/v1/suppliers", request)
                : await Api.PutAsync<SupplierDto>($"api/v1/suppliers/{Draft.Id}", request);
            Draft = null;
            await SearchAsync();
            // Falls back to the returned supplier when the current filters leave it out of
            // Results.
            Selected = Results.FirstOrDefault(s => s.Id == saved.Id) ?? saved;
        }, "Fornitore salvato.");
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        var url = Selected?.Website;
        if (!string.IsNullOrEmpty(url))
            Dialogs.OpenUrl(url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : "https://" + url);
    }

    [RelayCommand]
    private void OpenWhatsapp()
    {
        // Phone is used only when WhatsappChannel is null, not when it is empty.
        var raw = Selected?.WhatsappChannel ?? Selected?.Phone;
        if (string.IsNullOrWhiteSpace(raw))
        {
            Notifier.Info("Nessun numero WhatsApp registrato per il fornitore.");
            return;
        }
        // Spaces, plus signs and dashes are dropped, so "+39 333-123-4567" gives "393331234567",
        // which has twelve digits and stays unchanged.
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        // Ten digits are a national number and get the 39 prefix, e.g. "393 123 4567" becomes
        // "393931234567"; other lengths are passed unchanged.
        if (digits.Length == 10) digits = "39" + digits;
        Dialogs.OpenUrl("https://wa.me/" + digits);
    }
}
