/*
 * Drives the product catalogue screen. It loads the reference lists (categories, VAT codes,
 * suppliers and active sites) once, runs filtered product searches and, when a product is
 * selected, loads that product's stock movements and serial units. Edits go through a
 * ProductDraft, which is validated into an upsert request and then created or updated depending on
 * whether it has an Id. The stock commands (adjust, transfer, serial registration and inventory
 * count) post to the stock API and then re-run the search while keeping the selection. Sequence
 * counters make sure only the latest search or detail response is applied, and bursts of product
 * or stock change events are merged into one delayed refresh.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

/// <summary>Catalogo articoli, codifiche e movimenti di magazzino.</summary>
public sealed partial class ProductsViewModel : ViewModelBase, INavigationAware, IChangeAware
{
    /// <summary>
    /// Response of the next-code endpoint; only Code is read, to prefill a new draft.
    /// </summary>
    private sealed record NextCode(string Code);
    /// <summary>
    /// Stock totals for one site, rendered into StockSummary: a null CostCents leaves out the cost
    /// part and a LowStock of 0 leaves out the low-stock part.
    /// </summary>
    private sealed record StockValue(string SiteCode, double Units, long RetailCents, long? CostCents, int LowStock);

    public ProductsViewModel(AppServices app) : base(app)
    {
        // The first filter has an empty code, so no kind parameter is added to the search until
        // the user picks a kind.
        KindFilter = KindFilters[0];
    }

    public ObservableCollection<ProductDto> Results { get; } = [];
    public ObservableCollection<CategoryDto> Categories { get; } = [];
    public ObservableCollection<CategoryDto> FlatCategories { get; } = [];
    public ObservableCollection<VatCodeDto> VatCodes { get; } = [];
    public ObservableCollection<SupplierDto> Suppliers { get; } = [];
    public ObservableCollection<SiteDto> Sites { get; } = [];
    public ObservableCollection<StockMovementDto> Movements { get; } = [];
    public ObservableCollection<SerialUnitDto> Serials { get; } = [];
    public ObservableCollection<InventoryRow> Inventory { get; } = [];

    public IReadOnlyList<Choice> Kinds { get; } = Choice.From(ProductKinds.All);
    /// <summary>
    /// The leading entry with the empty code stands for all kinds, and SearchAsync skips the kind
    /// parameter for it.
    /// </summary>
    public IReadOnlyList<Choice> KindFilters { get; } =
        [new("", "Tutti i tipi"), .. Choice.From(ProductKinds.All)];
    public IReadOnlyList<Choice> AdjustTypes { get; } =
        Choice.From(["carico", "scarico", "rettifica", "reso"]);

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private Choice? _kindFilter;
    [ObservableProperty] private bool _lowStockOnly;
    [ObservableProperty] private bool _includeInactive;
    [ObservableProperty] private int _total;
    [ObservableProperty] private string _stockSummary = "";

    [ObservableProperty] private ProductDto? _selected;
    [ObservableProperty] private ProductDraft? _draft;
    [ObservableProperty] private PriceSuggestionDto? _suggestion;

    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private Choice? _adjustType;
    [ObservableProperty] private string _adjustQuantity = "1";
    [ObservableProperty] private string _adjustReason = "";
    [ObservableProperty] private string _adjustCost = "";
    [ObservableProperty] private SiteDto? _adjustSite;
    [ObservableProperty] private SiteDto? _transferFrom;
    [ObservableProperty] private SiteDto? _transferTo;
    [ObservableProperty] private string _transferQuantity = "1";
    [ObservableProperty] private string _newImei = "";
    [ObservableProperty] private string _newSerial = "";
    [ObservableProperty] private string _newSerialCost = "";
    [ObservableProperty] private SiteDto? _inventorySite;
    [ObservableProperty] private string _inventoryReason = "";
    [ObservableProperty] private string _labelCopies = "1";

    /// <summary>
    /// These flags are computed on every read and raise no change events of their own, so
    /// OnNavigatedTo notifies them explicitly.
    /// </summary>
    public bool CanEdit => Can(Permission.ProductsEdit);
    public bool CanSeeCosts => Can(Permission.CostsView);
    public bool CanEditPrices => Can(Permission.PricesEdit);
    public bool CanTransfer => Can(Permission.StockTransfer);
    public bool CanInventory => Can(Permission.StockInventory);
    public bool CanIncrease => Can(Permission.StockIncrease);
    public bool CanDecrease => Can(Permission.StockDecrease);
    public bool HasSelection => Selected is not null;
    public bool IsEditing => Draft is not null;

    public void OnNavigatedTo()
    {
        // Re-raises each permission property so the bindings re-read Can(...) on every visit to
        // the screen.
        foreach (var property in
            new[] { nameof(CanEdit), nameof(CanSeeCosts), nameof(CanEditPrices), nameof(CanTransfer),
                nameof(CanInventory), nameof(CanIncrease), nameof(CanDecrease) })
        {
            OnPropertyChanged(property);
        }
        // Reference data and results load only while their lists are empty. Later visits keep the
        // existing data, and OnChange refreshes it.
        if (Categories.Count == 0)
        {
            _ = LoadReferenceAsync();
        }
        if (Results.Count == 0)
        {
            _ = SearchAsync();
        }
    }

    public void OnChange(ChangeEventDto change)
    {
        // Debounce: una consegna merce genera più movimenti in rafale.
        if (change.Entity is not ("product" or "stock") || _refreshQueued)
        {
            return;
        }
        // The flag stays set until RefreshAfterChangesAsync has waited 200 ms. Every product or
        // stock event in that window is absorbed into one search, and events for other entities
        // are ignored.
        _refreshQueued = true;
        _ = RefreshAfterChangesAsync();
    }

    /// <summary>
    /// True while a delayed refresh is pending; set in OnChange and cleared in
    /// RefreshAfterChangesAsync.
    /// </summary>
    private bool _refreshQueued;
    /// <summary>
    /// Incremented by each search. A search whose captured number is no longer current drops its
    /// response, so a slow older request cannot overwrite a newer result.
    /// </summary>
    private int _searchSequence;
    /// <summary>
    /// Same guard for detail loads; it is also bumped when the selection is cleared, so that an
    /// in-flight load for the previous product is discarded.
    /// </summary>
    private int _detailSequence;
    /// <summary>
    /// Idempotency key reused while the same transfer is retried after a failure; reset to null
    /// after a successful post.
    /// </summary>
    private string? _transferKey;
    /// <summary>
    /// Product, sites and quantity of the transfer that owns _transferKey; a different combination
    /// gets a fresh key.
    /// </summary>
    private string? _transferFingerprint;

    private async Task RefreshAfterChangesAsync()
    {
        await Task.Delay(200);
        // The flag is cleared only after the delay, which is what groups the events. An event that
        // arrives while the search runs queues one more refresh.
        _refreshQueued = false;
        await SearchAsync(keepSelection: true);
    }

    private async Task LoadReferenceAsync()
    {
        await RunAsync(async () =>
        {
            // Categories must be filled first because FlatCategories is derived from them.
            Replace(Categories, await Api.GetAsync<List<CategoryDto>>("api/v1/categories"));
            Replace(FlatCategories, ProductDraft.Flatten(Categories));
            Replace(VatCodes, await Api.GetAsync<List<VatCodeDto>>("api/v1/vat-codes"));
            Replace(Suppliers, await Api.GetAsync<List<SupplierDto>>("api/v1/suppliers"));
            // Only active sites are offered in the site pickers.
            Replace(Sites, (await Api.GetAsync<List<SiteDto>>("api/v1/sites")).Where(s => s.Active));
            // The ??= keeps an earlier choice when this runs again. Each picker defaults to the
            // current site, except TransferTo, which takes the first other site and stays null if
            // no other site exists.
            AdjustSite ??= Sites.FirstOrDefault(s => s.Code == SiteCode);
            TransferFrom ??= Sites.FirstOrDefault(s => s.Code == SiteCode);
            TransferTo ??= Sites.FirstOrDefault(s => s.Code != SiteCode);
            InventorySite ??= Sites.FirstOrDefault(s => s.Code == SiteCode);
            AdjustType ??= AdjustTypes[0];
            await LoadStockSummaryAsync();
        }, quiet: true);
    }

    private async Task LoadStockSummaryAsync()
    {
        // Summary errors are swallowed: the previous text stays and the search or reference load
        // that called this does not fail.
        try
        {
            var value = await Api.GetAsync<StockValue>($"api/v1/stock/value?siteCode={SiteCode}");
            // Example: Units 12.5, CostCents null and LowStock 3 give "12.5 pezzi · valore al
            // pubblico …" followed by " · 3 sotto scorta", with no cost part.
            StockSummary =
                $"{value.Units:0.##} pezzi · valore al pubblico {Money.Format(value.RetailCents)}"
                + (value.CostCents is null ? "" : " · al costo " + Money.Format(value.CostCents.Value))
                + (value.LowStock > 0 ? $" · {value.LowStock} sotto scorta" : "");
        }
        catch (ApiException)
        {
        }
    }

    [RelayCommand]
    private Task Search() => SearchAsync();

    private async Task SearchAsync(bool keepSelection = false)
    {
        // The number is taken before any await, so any search started later makes this one stale.
        var sequence = ++_searchSequence;
        await RunAsync(async () =>
        {
            // active is the negation of IncludeInactive, so by default the query carries
            // "&active=true" and lists only active products.
            var query = "api/v1/products?pageSize=300&siteCode=" + SiteCode
                + "&active=" + (!IncludeInactive).ToString().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(Query))
            {
                // The text is trimmed and URL-escaped, and a blank query sends no q parameter.
                query += "&q=" + Uri.EscapeDataString(Query.Trim());
            }
            if (!string.IsNullOrEmpty(KindFilter?.Code))
            {
                query += "&kind=" + KindFilter!.Code;
            }
            if (LowStockOnly)
            {
                query += "&lowStock=true";
            }
            // Aggrega tutte le pagine per l'ordinamento e le somme client-side.
            var page = await Api.GetAllPagesAsync<ProductDto>(query);
            if (sequence != _searchSequence)
            {
                return;
            }
            // The id is read before Results is replaced, so the product can be found again by id
            // among the new instances.
            var selectedId = Selected?.Id;
            Replace(Results, page.Items);
            Total = page.Total;
            if (keepSelection && selectedId is not null)
            {
                // If the refreshed results no longer contain the product, Selected becomes null,
                // and OnSelectedChanged clears the detail lists.
                Selected = Results.FirstOrDefault(p => p.Id == selectedId);
            }
            await LoadStockSummaryAsync();
        }, quiet: true);
    }

    private async Task LoadDetailAsync(ProductDto product)
    {
        var sequence = ++_detailSequence;
        await RunAsync(async () =>
        {
            var movements = await Api.GetAsync<List<StockMovementDto>>(
                $"api/v1/stock/movements?productId={product.Id}&limit=100");
            // Serial units are fetched only for serial-tracked products; other products get an
            // empty list.
            var serials = product.SerialTracked
                ? await Api.GetAsync<List<SerialUnitDto>>($"api/v1/stock/serials?productId={product.Id}&limit=200")
                : [];
            // Drops the response if a newer detail load has started or the selection has moved to
            // another product during the awaits.
            if (sequence != _detailSequence || Selected?.Id != product.Id)
            {
                return;
            }
            Replace(Movements, movements);
            Replace(Serials, serials);
        }, quiet: true);
    }

    [RelayCommand]
    private async Task New()
    {
        // Without edit permission the command does nothing, with no message.
        if (!CanEdit)
        {
            return;
        }
        // Defaults are the first kind, VAT code "22" when that code exists (otherwise no VAT), and
        // barcode generation switched on.
        var draft = new ProductDraft
        {
            Kind = Kinds[0],
            Vat = VatCodes.FirstOrDefault(v => v.Code == "22"),
            GenerateBarcode = true
        };
        try
        {
            // If fetching the code fails, it stays empty for manual entry and the editor still
            // opens.
            draft.Code = (await Api.GetAsync<NextCode>("api/v1/products/next-code")).Code;
        }
        catch (ApiException)
        {
            // Il salvataggio rivelerà il problema di rete; il codice resta manuale.
        }
        // The draft is published only after the code request finishes, so the editor opens with
        // the code already filled in.
        Draft = draft;
        Suggestion = null;
    }

    [RelayCommand]
    private void Edit()
    {
        if (Selected is null || !CanEdit)
        {
            return;
        }
        // Builds the draft against the loaded lists so that its pickers point at the shared
        // instances.
        Draft = ProductDraft.From(Selected, Categories, VatCodes, Suppliers, Kinds);
        Suggestion = null;
    }

    [RelayCommand]
    private void CancelEdit() => Draft = null;

    [RelayCommand]
    private async Task Save()
    {
        if (Draft is null)
        {
            return;
        }
        ProductUpsertRequest request;
        try
        {
            // ToRequest validates the draft. A ValidationException is shown both in Error and as a
            // notification, and nothing is sent.
            request = Draft.ToRequest();
        }
        catch (ValidationException error)
        {
            Error = error.Message;
            Notifier.Error(error.Message);
            return;
        }
        await RunAsync(async () =>
        {
            // A draft without an Id is created with POST; a draft with an Id is updated with PUT
            // to its own URL.
            var saved = Draft!.Id is null
                ? await Api.PostAsync<ProductDto>("api/v1/products", request)
                : await Api.PutAsync<ProductDto>($"api/v1/products/{Draft.Id}", request);
            // The editor is closed before the search. After it, the saved product is selected from
            // the fresh results, or the returned DTO is used when the current filter hides it.
            Draft = null;
            await SearchAsync();
            Selected = Results.FirstOrDefault(p => p.Id == saved.Id) ?? saved;
        }, "Articolo salvato.");
    }

    [RelayCommand]
    private async Task SuggestPrice()
    {
        // A suggestion needs a cost that parses to cents and is declared net of VAT; otherwise
        // only a warning is shown.
        if (Draft is null || !Money.TryParseCents(Draft.CostText, out var cost))
        {
            Notifier.Warning("Indica il costo per calcolare il prezzo suggerito.");
            return;
        }
        if (!Draft.CostIsNet)
        {
            Notifier.Warning("Verifica che il costo sia IVA esclusa prima di calcolare il prezzo suggerito.");
            return;
        }
        await RunAsync(async () =>
        {
            Suggestion = await Api.PostAsync<PriceSuggestionDto>("api/v1/pricing/suggest",
                new PriceSuggestRequest(cost, Draft.Vat?.Code, Draft.Id,
                    Draft.Category?.Name, Clean(Draft.Brand), Draft.Supplier?.Id));
        });
    }

    [RelayCommand]
    private void ApplySuggestion()
    {
        if (Draft is null || Suggestion is null)
        {
            return;
        }
        // Prezzo IVA inclusa in euro, nel formato atteso dal campo di testo.
        Draft.PriceText = Money.Format(Suggestion.GrossCents).Replace(" €", "");
    }

    [RelayCommand]
    private async Task Adjust()
    {
        if (Selected is null || AdjustSite is null || AdjustType is null)
        {
            return;
        }
        // Commas become dots before the invariant parse, so "1,5" and "1.5" both give 1.5; zero
        // and negative values are rejected.
        if (!double.TryParse(AdjustQuantity.Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out var quantity) || quantity <= 0)
        {
            Notifier.Warning("Quantità non valida.");
            return;
        }
        if (string.IsNullOrWhiteSpace(AdjustReason))
        {
            Notifier.Warning("Indica il motivo del movimento.");
            return;
        }
        // The cost is optional, and text that does not parse is sent as null without any warning.
        long? cost = null;
        if (!string.IsNullOrWhiteSpace(AdjustCost) && Money.TryParseCents(AdjustCost, out var parsedCost))
        {
            cost = parsedCost;
        }
        // Carico and reso add, scarico subtracts, and rettifica adds unless the dialog answers
        // Yes. Example: quantity 3 with rettifica and Yes gives a delta of -3.
        var delta = AdjustType.Code is "carico" or "reso" ? quantity
            : AdjustType.Code == "scarico" ? -quantity : quantity;
        if (AdjustType.Code == "rettifica"
            && Dialogs.Confirm("Rettifica: la quantità va sottratta (Sì) o aggiunta (No)?", "Direzione rettifica"))
        {
            delta = -quantity;
        }
        await RunAsync(async () =>
        {
            await Api.PostAsync<StockMovementDto>("api/v1/stock/adjust",
                new StockAdjustRequest(Selected.Id, AdjustSite.Code, delta, AdjustType.Code,
                    AdjustReason.Trim(), cost, null));
            // The fields reset only after a successful post; on failure they are kept so the user
            // can retry.
            AdjustReason = "";
            AdjustQuantity = "1";
            AdjustCost = "";
            await SearchAsync(keepSelection: true);
        }, "Movimento registrato.");
    }

    [RelayCommand]
    private async Task Transfer()
    {
        if (Selected is null || TransferFrom is null || TransferTo is null)
        {
            return;
        }
        // Moving stock within one site is refused before any request is made.
        if (TransferFrom.Code == TransferTo.Code)
        {
            Notifier.Warning("Scegli due sedi diverse.");
            return;
        }
        if (!double.TryParse(TransferQuantity.Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out var quantity) || quantity <= 0)
        {
            Notifier.Warning("Quantità non valida.");
            return;
        }
        await RunAsync(async () =>
        {
            // La stessa spedizione ritentata deve generare un solo ordine di arrivo.
            var signature = $"{Selected.Id}:{TransferFrom.Code}:{TransferTo.Code}:{quantity}";
            // Example: a retry of 2 units of one product from site A to site B after a failed post
            // has the same signature, so it reuses the key. Changing the product, a site or the
            // quantity produces a new key.
            if (_transferFingerprint != signature)
            {
                _transferFingerprint = signature;
                _transferKey = NewIdempotencyKey();
            }
            await Api.PostAsync<TransportDto>("api/v1/stock/transfer",
                new StockTransferRequest(Selected.Id, TransferFrom.Code, TransferTo.Code,
                    quantity, null, RequestId: _transferKey));
            // Clearing the key after success makes the next identical transfer count as a new
            // shipment.
            _transferKey = null;
            _transferFingerprint = null;
            await SearchAsync(keepSelection: true);
        }, $"Partenza di {quantity:0.##} pezzi registrata: confermare l’arrivo in Trasporti fra sedi a {TransferTo.Name}.");
    }

    [RelayCommand]
    private async Task AddSerial()
    {
        if (Selected is null || AdjustSite is null)
        {
            return;
        }
        var imei = Clean(NewImei);
        var serial = Clean(NewSerial);
        // Either an IMEI or a serial is enough; the command stops only when both are missing.
        if (imei is null && serial is null)
        {
            Notifier.Warning("Inserisci IMEI o seriale.");
            return;
        }
        // Un IMEI è esattamente di 15 cifre con controllo di Luhn: se sbagliato,
        // il pezzo non sarebbe più ritrovabile dopo la vendita.
        if (imei is not null && !BarcodeInput.LooksLikeImei(imei)
            && !Dialogs.Confirm($"«{imei}» non sembra un IMEI valido (15 cifre, controllo Luhn). Registrarlo comunque?",
                "Conferma"))
        {
            return;
        }
        // The unit cost is optional, parsed the same way as in Adjust.
        long? cost = null;
        if (!string.IsNullOrWhiteSpace(NewSerialCost) && Money.TryParseCents(NewSerialCost, out var parsedCost))
        {
            cost = parsedCost;
        }
        await RunAsync(async () =>
        {
            // The unit is registered at the adjustment site; the success message states that it is
            // also loaded into stock.
            await Api.PostAsync<SerialUnitDto>("api/v1/stock/serials", new SerialUnitCreateRequest(
                Selected.Id, serial, imei, AdjustSite.Code, null, cost, null, true));
            NewImei = "";
            NewSerial = "";
            NewSerialCost = "";
            await SearchAsync(keepSelection: true);
        }, "Pezzo registrato e caricato a magazzino.");
    }

    [RelayCommand]
    private void PrintLabel()
    {
        if (Selected is null)
        {
            return;
        }
        // The copy count is clamped to 1–50, and non-numeric text gives 1. Example: "80" prints 50
        // copies and "0" prints 1.
        var copies = int.TryParse(LabelCopies, out var parsed) ? Math.Clamp(parsed, 1, 50) : 1;
        // Not awaited: the command returns at once, while RunAsync reports the success message or
        // the error.
        RunAsync(() =>
        {
            App.Printing.ProductLabel(Selected, copies);
            return Task.CompletedTask;
        }, $"Etichetta accodata a Windows ({copies} copie).");
    }

    [RelayCommand]
    private void StartInventory()
    {
        // Rows come only from the current Results that manage stock, with the expected quantity
        // taken at the chosen site. Changing the site afterwards does not rebuild the rows.
        if (InventorySite is null)
        {
            return;
        }
        // Articoli del filtro corrente; le righe con rilevazione facoltativa partono vuote.
        Replace(Inventory, Results.Where(p => p.ManageStock).Select(p => new InventoryRow
        {
            Product = p,
            Expected = p.QuantityAt(InventorySite.Code)
        }));
        SelectedTab = 3;
        Notifier.Info($"Inventario di {Inventory.Count} articoli (filtro corrente). "
            + "Inserisci le quantità contate; le righe vuote non vengono toccate.");
    }

    [RelayCommand]
    private async Task SubmitInventory()
    {
        if (InventorySite is null)
        {
            return;
        }
        // Only rows with an entered count and a difference above 0.0001 are sent, and each carries
        // the counted quantity rather than the difference. Example: expected 5 and counted 5 is
        // skipped; expected 5 and counted 4 sends 4.
        var items = Inventory
            .Where(r => r.HasCount && Math.Abs(r.Difference) > 0.0001)
            .Select(r => new InventoryCountItem(r.Product.Id, r.Counted))
            .ToList();
        if (items.Count == 0)
        {
            Notifier.Info("Nessuna differenza da registrare.");
            return;
        }
        if (!Dialogs.Confirm($"Registrare {items.Count} rettifiche inventariali per {InventorySite.Name}? "
                + "Ogni differenza genera un movimento tracciato.", "Inventario"))
        {
            return;
        }
        await RunAsync(async () =>
        {
            await Api.PostAsync<object>("api/v1/stock/inventory", new InventoryCountRequest(
                InventorySite.Code, items, Clean(InventoryReason)));
            // The sheet is cleared only after the server accepts the count; on failure the entered
            // quantities survive for a retry.
            Inventory.Clear();
            await SearchAsync(keepSelection: true);
        }, "Inventario registrato.");
    }

    partial void OnSelectedChanged(ProductDto? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        if (value is null)
        {
            // Bumping the sequence stops an in-flight load for the previous product from refilling
            // the lists that are cleared here.
            _detailSequence++;
            Movements.Clear();
            Serials.Clear();
            return;
        }
        _ = LoadDetailAsync(value);
    }

    /// <summary>
    /// IsEditing is computed from Draft, so it has to be re-notified by hand.
    /// </summary>
    partial void OnDraftChanged(ProductDraft? value) => OnPropertyChanged(nameof(IsEditing));
}

/// <summary>
/// Riga dell'inventario: quantità attesa alla sede e quantità contata. A row counts only once a
/// quantity has been entered (HasCount), so untouched rows are left out of the adjustment.
/// </summary>
public sealed partial class InventoryRow : ObservableObject
{
    public required ProductDto Product { get; init; }
    public double Expected { get; init; }
    /// <summary>
    /// Each change to Counted also notifies Difference, which is computed from Counted and
    /// Expected.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Difference))] private double _counted;
    [ObservableProperty] private bool _hasCount;
    public double Difference => Counted - Expected;
    /// <summary>
    /// HasCount turns true when the generated setter reports a new value for Counted, and nothing
    /// sets it back to false.
    /// </summary>
    partial void OnCountedChanged(double value) => HasCount = true;
}
