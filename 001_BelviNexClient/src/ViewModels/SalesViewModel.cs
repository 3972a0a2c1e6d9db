/*
 * Drives a point-of-sale screen: a cart of lines and payments whose totals are recomputed on every
 * edit, a checkout that posts the sale with a reusable idempotency key, and a history tab for
 * cancels and returns. The constructor hooks every cart line and payment entry to Recompute, so
 * quantity, discount and amount edits flow straight into the totals. A POS attempt pins a request
 * id and a JSON fingerprint of the cart. Complete, Clear and ResetCart refuse to go on while that
 * attempt is unresolved or the cart no longer matches. History updates go through ReplaceInHistory
 * so SelectedSale and ReturnLines stay in step with the list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

/// <summary>Punto vendita: builder carrello + checkout multi-pagamento + storico con annullo/reso.</summary>
public sealed partial class SalesViewModel : ViewModelBase, INavigationAware, IChangeAware
{
    // ===== Carrello e totali =====

    public ObservableCollection<CartLine> Cart { get; } = [];
    /// <summary>
    /// Each entry's PropertyChanged is wired to Recompute in the constructor, so editing an amount
    /// updates PaidCents, RemainingCents and ChangeDueCents.
    /// </summary>
    public ObservableCollection<PaymentEntry> Payments { get; } = [];
    public ObservableCollection<ProductDto> ProductResults { get; } = [];
    public ObservableCollection<CustomerDto> CustomerResults { get; } = [];

    /// <summary>
    /// Order matters: index 0 is the default applied by the constructor and by ResetCart.
    /// </summary>
    public IReadOnlyList<Choice> DocumentTypes { get; } = Choice.From([
        "vendita_banco", "ricevuta", "scontrino_fiscale", "fattura", "registrazione_interna",
    ]);

    /// <summary>
    /// Only methods listed in PaymentMethods.SelectableAtCheckout are offered, each paired with its
    /// display label.
    /// </summary>
    public IReadOnlyList<Choice> PaymentChoices { get; } = PaymentMethods.SelectableAtCheckout
        .Select(m => new Choice(m, PaymentMethods.Label(m))).ToList();

    /// <summary>
    /// The first entry is the default refund method set in the constructor.
    /// </summary>
    public IReadOnlyList<Choice> RefundMethods { get; } = Choice.From([
        "contanti", "carta", "bancomat", "bonifico", "buono",
    ]);

    [ObservableProperty] private string _scanInput = "";
    [ObservableProperty] private string _productQuery = "";
    [ObservableProperty] private string _customerQuery = "";
    [ObservableProperty] private CustomerDto? _customer;
    /// <summary>
    /// Raw user text; Recompute and Complete both parse it, treat unparseable text as 0 and clamp
    /// negatives to 0.
    /// </summary>
    [ObservableProperty] private string _discountText = "";
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private Choice? _documentType;
    [ObservableProperty] private bool _requestFiscal;

    /// <summary>
    /// Totals in cents are written only by Recompute, apart from the fallback branch when the
    /// calculator rejects the input.
    /// </summary>
    [ObservableProperty] private long _subtotalCents;
    [ObservableProperty] private long _discountCents;
    [ObservableProperty] private long _totalCents;
    [ObservableProperty] private long _paidCents;
    /// <summary>
    /// Kept at zero or above: RemainingCents = max(0, TotalCents - PaidCents), so overpayment never
    /// makes it negative.
    /// </summary>
    [ObservableProperty] private long _remainingCents;
    [ObservableProperty] private long _changeDueCents;
    /// <summary>
    /// Holds the calculator's validation message while the shown totals come from the simpler
    /// fallback sums.
    /// </summary>
    [ObservableProperty] private string? _totalsError;
    [ObservableProperty] private SaleDto? _lastSale;
    /// <summary>
    /// Set by StartFromRepairAsync. It is sent with the sale and is part of the cart fingerprint;
    /// while it is set, Scan skips the repair lookup.
    /// </summary>
    [ObservableProperty] private long? _repairId;
    [ObservableProperty] private string? _repairReference;

    /// <summary>Pratica applicata/migrazione da inoltrare alla registrazione della vendita.</summary>
    private TelecomCaseUpsertRequest? _telecom;

    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private bool _centralFiscalConfigured;
    [ObservableProperty] private bool _posEnabled;

    /// <summary>Ultima richiesta POS della cassa: resta visibile finché non è approvata e collegata a una vendita.</summary>
    [ObservableProperty] private PosPaymentDto? _posPayment;
    /// <summary>
    /// Generated on the first POS attempt and reused for retries, so repeated taps send the same
    /// request id. Once set, Complete requires an approved status and an unchanged cart
    /// fingerprint; only ResetCart clears it.
    /// </summary>
    private string? _posRequestId;
    /// <summary>
    /// Snapshot of CartFingerprint taken at the first POS attempt; later attempts and Complete
    /// compare against it.
    /// </summary>
    private string? _posCartFingerprint;

    /// <summary>
    /// Created lazily by Complete and kept after a failed post, so a retry sends the same key.
    /// Cleared after success, by Clear, by StartFromRepairAsync, or when the server's error says
    /// the sale is already registered.
    /// </summary>
    private string? _idempotencyKey;

    // ===== Storico =====

    public ObservableCollection<SaleDto> History { get; } = [];
    /// <summary>
    /// Rebuilt from the selected sale whenever SelectedSale changes; each entry starts at the
    /// quantity still returnable.
    /// </summary>
    public ObservableCollection<ReturnLine> ReturnLines { get; } = [];

    [ObservableProperty] private string _historyQuery = "";
    /// <summary>
    /// Plain yyyy-MM-dd strings inserted directly into the history query URL.
    /// </summary>
    [ObservableProperty] private string _historyFrom = "";
    [ObservableProperty] private string _historyTo = "";
    [ObservableProperty] private int _historyTotal;
    [ObservableProperty] private SaleDto? _selectedSale;
    [ObservableProperty] private Choice? _refundMethod;
    [ObservableProperty] private bool _restock = true;

    /// <summary>
    /// The UI is notified again whenever SelectedSale changes, so these stay current as permissions
    /// are read.
    /// </summary>
    public bool CanCancel => Can(Permission.SalesCancel);
    public bool CanReturn => Can(Permission.SalesReturn);

    public SalesViewModel(AppServices app) : base(app)
    {
        // The check returns a reason text, or null when not busy. An unlinked pending or approved
        // POS payment takes precedence over the cart message; for example, a cart of 3 lines with
        // no POS attempt yields "carrello con 3 righe".
        app.Updates.RegisterBusyCheck("vendite", () =>
            PosPayment?.Status is "pending" or "approved" && PosPayment.SaleId is null
                ? "pagamento POS da collegare a una vendita"
                : Cart.Count > 0 ? $"carrello con {Cart.Count} righe" : null);
        // Subscribes added lines and unsubscribes removed ones, so line edits recompute totals;
        // every collection change also recomputes directly.
        Cart.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
                foreach (CartLine l in e.NewItems) l.PropertyChanged += OnLineChanged;
            if (e.OldItems is not null)
                foreach (CartLine l in e.OldItems) l.PropertyChanged -= OnLineChanged;
            Recompute();
        };
        Payments.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
                foreach (PaymentEntry p in e.NewItems) p.PropertyChanged += OnLineChanged;
            if (e.OldItems is not null)
                foreach (PaymentEntry p in e.OldItems) p.PropertyChanged -= OnLineChanged;
            Recompute();
        };
        // Defaults come from the first list entries; the history window runs from seven days
        // before the business date through the business date.
        DocumentType = DocumentTypes[0];
        RefundMethod = RefundMethods[0];
        HistoryFrom = Iso.BusinessToday.AddDays(-7).ToString("yyyy-MM-dd");
        HistoryTo = Iso.BusinessToday.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Adds a telecom line at price amount and remembers request, which is forwarded with the sale
    /// only while a telecom line remains in the cart.
    /// </summary>
    public void AddTelecomToCart(TelecomCaseUpsertRequest request, CustomerDto customer, long amount)
    {
        // Only one telecom line per cart, and it must belong to the cart's customer (a cart
        // without a customer adopts it).
        if (Cart.Any(x => x.IsTelecom))
            throw new ValidationException("Il carrello contiene già una pratica utenza; completala prima di aggiungerne un'altra.");
        if (Customer is not null && Customer.Id != customer.Id)
            throw new ValidationException("Il cliente della pratica deve coincidere con quello del carrello.");
        // Rejected for the internal-registration document type; checked before any state is
        // changed, so a rejection leaves the cart untouched.
        if (DocumentType?.Code == "registrazione_interna")
            throw new ValidationException("Utenza non ammessa in SCA.");
        Customer = customer;
        _telecom = request;
        Cart.Add(new CartLine
        {
            IsTelecom = true,
            Description = request.Carrier + " · " + (request.OfferName ?? request.Kind),
            Kind = "servizio", VatCode = "NS74", VatRate = 0, Quantity = 1,
            UnitPriceCents = amount, ListPriceCents = amount,
        });
    }

    /// <summary>Avvia una nuova utenza telefonica raccolta propria, poi torna al punto vendita.</summary>
    [RelayCommand]
    private void NewTelecomSale() => App.Navigation.Navigate<TelecomViewModel>().StartCheckout(Customer);

    public bool CanSca => Can(Permission.SalesInternalSca);
    public bool CanDiscount => Can(Permission.SalesDiscount);

    public bool HasCustomer => Customer is not null;
    public bool HasLines => Cart.Count > 0;
    /// <summary>
    /// True if either the central fiscal service reports enabled or the local fiscal printer
    /// profile is configured.
    /// </summary>
    public bool FiscalConfigured => CentralFiscalConfigured || App.Printing.Fiscal().IsConfigured;

    /// <summary>
    /// True from the first POS attempt until the status is declined or not_sent. A null PosPayment
    /// also counts, since a null Status matches the negated pattern, so a failed POS post still
    /// blocks clearing.
    /// </summary>
    private bool PosUnresolved => _posRequestId is not null
        && PosPayment?.Status is not ("declined" or "not_sent");

    /// <summary>
    /// Serializes site, customer, document type, repair, discount text and line requests. Payments
    /// are excluded, so adding the approved card entry afterwards still matches, while any line or
    /// discount edit does not.
    /// </summary>
    private string CartFingerprint() => JsonSerializer.Serialize(new
    {
        SiteCode,
        CustomerId = Customer?.Id,
        DocumentType = DocumentType?.Code,
        RepairId,
        Discount = DiscountText,
        Lines = Cart.Select(line => line.ToRequest()).ToArray(),
    });

    /// <summary>
    /// Permission-dependent flags are re-raised on each visit; device state is refreshed in the
    /// background.
    /// </summary>
    public void OnNavigatedTo()
    {
        OnPropertyChanged(nameof(CanSca));
        OnPropertyChanged(nameof(CanDiscount));
        _ = LoadDeviceStateAsync();
        // History loads only the first time; later refreshes come from OnChange or explicit
        // commands.
        if (History.Count == 0) _ = LoadHistoryAsync();
    }

    /// <summary>
    /// The fiscal and POS reads run in sequence, so a failure on the first one skips the POS read;
    /// previous flag values are kept and the error is only logged locally.
    /// </summary>
    private async Task LoadDeviceStateAsync()
    {
        try
        {
            var fiscal = await Api.GetAsync<FiscalEnabledDto>("api/v1/fiscal/enabled");
            CentralFiscalConfigured = fiscal.Enabled;
            var pos = await Api.GetAsync<PosEnabledDto>("api/v1/pos/status");
            // POS counts as usable only when it is both enabled and verified.
            PosEnabled = pos.Enabled && pos.Verified;
        }
        catch (ApiException ex) { App.Diagnostics.Local("cassa", "Stato periferiche non letto: " + ex.Message); }
    }

    /// <summary>Invia l'importo residuo al POS: l'esito autentica il pagamento, non scrive nulla sul database centrale.</summary>
    [RelayCommand]
    private async Task PayWithPos()
    {
        if (!PosEnabled) { Notifier.Warning("POS non abilitato per questa sede: Impostazioni → Cassa, POS e connettori."); return; }
        // An approved attempt adds a positive "carta" entry, so a repeat tap after approval
        // normally stops here; an entry added by hand also blocks a second charge.
        if (Payments.Any(p => p.AmountCents > 0 && p.Method is "carta" or "bancomat"))
        { Notifier.Warning("Il carrello contiene già un pagamento carta: verificalo prima di avviare un altro addebito."); return; }
        // The amount is captured before any await, so the POS is charged for the remaining amount
        // at tap time.
        var amount = RemainingCents;
        if (amount <= 0) { Notifier.Info("Nessun importo da incassare con il POS."); return; }
        if (PosPayment?.Status == "approved")
        { Notifier.Info("Il pagamento POS di questo carrello è già approvato."); return; }
        var fingerprint = CartFingerprint();
        // Once an attempt exists, the cart must match its snapshot before retrying; otherwise the
        // same request id could be reused for a different cart.
        if (_posCartFingerprint is not null && _posCartFingerprint != fingerprint)
        { Notifier.Warning("Il carrello è cambiato dopo il tentativo POS: ripristinalo e verifica il pagamento nelle impostazioni."); return; }
        _posCartFingerprint = fingerprint;
        // The request id is reused across retries until ResetCart clears it.
        _posRequestId ??= Guid.NewGuid().ToString();
        await RunAsync(async () =>
        {
            PosPayment = await Api.PostAsync<PosPaymentDto>("api/v1/pos/pay", new PosPayRequest(
                _posRequestId, SiteCode, amount, Cart.FirstOrDefault()?.Description));
            // On approval, a single card entry is set to the charged amount. Example: total 5000
            // with cash 2000 gives remaining 3000; the card entry becomes 3000 and remaining drops
            // to 0.
            if (PosPayment.Status == "approved")
            {
                var existing = Payments.FirstOrDefault(p => p.Method == "carta");
                if (existing is null) Payments.Add(new PaymentEntry { Method = "carta", AmountCents = amount });
                else existing.AmountCents = amount;
                Notifier.Success("POS: pagamento approvato (aut. " + (PosPayment.Result?.Authorization ?? "—") + "). Completa la vendita.");
            }
            else
            {
                Notifier.Warning("POS: " + (PosPayment.Result?.Message ?? PosPayment.Status));
            }
        });
    }

    /// <summary>
    /// Live sale changes refresh the history only while the history tab (index 1) is open.
    /// </summary>
    public void OnChange(ChangeEventDto change)
    {
        if (change.Entity == "sale" && SelectedTab == 1) _ = LoadHistoryAsync();
    }

    // ===== Totali =====

    private void OnLineChanged(object? sender, PropertyChangedEventArgs e) => Recompute();

    /// <summary>
    /// Raises HasLines, then recalculates every total from the current lines, discount and
    /// payments.
    /// </summary>
    private void Recompute()
    {
        OnPropertyChanged(nameof(HasLines));
        var discount = Money.TryParseCents(DiscountText, out var cents) ? Math.Max(0, cents) : 0;
        // An empty cart zeroes all totals, including PaidCents, even if payment entries still
        // exist.
        if (Cart.Count == 0)
        {
            SubtotalCents = DiscountCents = TotalCents = PaidCents = RemainingCents = ChangeDueCents = 0;
            TotalsError = null;
            return;
        }
        try
        {
            // The shared calculator produces the totals; RemainingCents is then derived here
            // rather than taken from its result.
            var totals = SaleCalculator.Compute(
                Cart.Select(l => l.ToInput()).ToList(),
                discount,
                Payments.Select(p => new PaymentInput(p.Method, p.AmountCents, p.Reference)).ToList());
            SubtotalCents = totals.SubtotalCents;
            DiscountCents = totals.DiscountCents;
            TotalCents = totals.TotalCents;
            PaidCents = totals.PaidCents;
            ChangeDueCents = totals.ChangeDueCents;
            RemainingCents = Math.Max(0, TotalCents - PaidCents);
            TotalsError = null;
        }
        catch (ValidationException ex)
        {
            // Es. sconto superiore al subtotale: i totali mostrati restano quelli calcolabili.
            SubtotalCents = Cart.Sum(l => l.TotalCents);
            // Example: subtotal 1000 with discount 1500 gives total max(0, -500) = 0, remaining 0
            // and change 0, with the calculator's message shown.
            DiscountCents = discount;
            TotalCents = Math.Max(0, SubtotalCents - discount);
            PaidCents = Payments.Sum(p => p.AmountCents);
            RemainingCents = Math.Max(0, TotalCents - PaidCents);
            ChangeDueCents = 0;
            TotalsError = ex.Message;
        }
    }

    /// <summary>
    /// HasCustomer is computed, so it must be raised by hand when Customer changes.
    /// </summary>
    partial void OnCustomerChanged(CustomerDto? value) => OnPropertyChanged(nameof(HasCustomer));

    partial void OnDiscountTextChanged(string value) => Recompute();

    partial void OnCentralFiscalConfiguredChanged(bool value) => OnPropertyChanged(nameof(FiscalConfigured));

    // ===== Ricerca, scanner e inserimento articoli =====

    [RelayCommand]
    private async Task Scan()
    {
        // The input is cleared before any await so the next scan can be typed while the lookup
        // runs.
        var code = BarcodeInput.Normalize(ScanInput);
        ScanInput = "";
        if (code.Length == 0) return;
        await RunAsync(async () =>
        {
            ProductDto? product = null;
            SerialUnitDto? serial = null;

            // Codice con catena inverter: 1ª risposta positiva, nessun falso positivo.
            var bits = BarcodeInput.InverterCodeBits(code);
            // Tries each candidate code in order and stops at the first product found; 404 answers
            // are swallowed, and any other API error aborts the scan.
            for (var i = 0; i < bits.Length && product is null; i++)
            {
                // The server answers 404 when nothing matches, so the next code of the chain is tried.
                try
                {
                    var r = await Api.GetAsync<LookupResult>($"api/v1/products/lookup/{Uri.EscapeDataString(bits[i])}");
                    product = r.Product;
                    serial = r.Serial;
                }
                catch (ApiException ex) when (ex.StatusCode == 404) { }
            }

            // Codice di presa in carico (barcode ERO1 / UUID geografico): collega la pratica e aggiunge la riparazione al carrello.
            if (product is null && RepairId is null)
            {
                // The repair lookup walks the same candidate codes, but accepts only an exact
                // single match per code. The first exception stops the loop and is rethrown only
                // if no repair was matched.
                Exception? issue = null;
                RepairDto? matched = null;
                foreach (var bit in BarcodeInput.InverterCodeBits(code))
                {
                    try
                    {
                        var found = await Api.GetAsync<Page<RepairDto>>(
                            $"api/v1/repairs?kind=repair&activeOnly=true&q={Uri.EscapeDataString(bit)}&pageSize=5");
                        if (found.Items.Count == 1) { matched = found.Items[0]; break; }
                    }
                    catch (Exception ex) { issue = ex; break; }
                }
                if (matched is not null)
                {
                    // Replacing a non-empty cart needs confirmation; declining leaves everything
                    // as it was.
                    if ((Cart.Count > 0 || Payments.Count > 0 || Customer is not null || DiscountText.Length > 0)
                        && !Dialogs.Confirm("Svuotare il carrello e aggiungere la pratica " + matched.DisplayNumber + "?", "Conferma"))
                        return;
                    // StartFromRepairAsync resets the cart first, and that reset throws while a
                    // POS attempt is unresolved, which leaves the cart intact.
                    await StartFromRepairAsync(matched);
                    Notifier.Success("Pratica " + matched.DisplayNumber + " aggiunta al carrello.");
                    return;
                }
                // A lookup failure is surfaced only after both the product and repair searches
                // came up empty.
                if (issue is not null) throw issue;
            }

            if (product is not null)
            {
                if (serial is not null)
                {
                    // Serialised units must be available, at this site or unassigned to a site (as
                    // the server checks on sale); each unit can appear in the cart once.
                    if (serial.Status != "disponibile" || (serial.SiteCode is not null && serial.SiteCode != SiteCode))
                        Notifier.Warning("Articolo non più disponibile nel magazzino comune.");
                    else if (Cart.Any(l => l.SerialUnitId == serial.Id))
                        Notifier.Warning("Questo articolo è già nel carrello.");
                    else
                        Cart.Add(CartLine.FromSerial(product, serial));
                    // Serial units never reach AddProduct, which would refuse serial-tracked
                    // products.
                    return;
                }
                // Non-serial hits are handled like a manual pick, merging into an existing line.
                AddProduct(product);
            }
            else
            {
                Notifier.Warning($"Nessun articolo per il codice «{code}».");
            }
        }, null, true);
    }

    [RelayCommand]
    private async Task SearchProducts()
    {
        // Queries shorter than two characters clear the results instead of calling the server.
        var q = ProductQuery.Trim();
        if (q.Length < 2) { ProductResults.Clear(); return; }
        await RunAsync(async () =>
        {
            var page = await Api.GetAsync<Page<ProductDto>>($"api/v1/products?q={Uri.EscapeDataString(q)}&pageSize=30&siteCode={SiteCode}");
            // The results list is refilled with the page's items.
            Replace(ProductResults, page.Items);
        }, null, true);
    }

    [RelayCommand]
    private void AddProduct(ProductDto? product)
    {
        if (product is null) return;
        // Serial-tracked items can enter the cart only through Scan, so each line is tied to one
        // unit.
        if (product.SerialTracked)
        {
            Notifier.Info("Articolo con IMEI/seriale: leggi il codice del pezzo da vendere con lo scanner.");
            return;
        }
        // Only non-serial lines of the same product merge; the quantity increment reaches
        // Recompute through the line's PropertyChanged.
        var existing = Cart.FirstOrDefault(l => l.ProductId == product.Id && l.SerialUnitId is null);
        if (existing is not null)
        {
            existing.Quantity += 1;
            // Returning here means the low-stock warning below appears only when the line is first
            // added.
            return;
        }
        else
        {
            // Unknown product kinds fall back to "prodotto"; price and list price both start at
            // the catalogue price.
            Cart.Add(new CartLine
            {
                ProductId = product.Id,
                ProductCode = product.Code,
                Description = product.Description,
                UnitPriceCents = product.PriceCents,
                ListPriceCents = product.PriceCents,
                Kind = product.Kind == "servizio" ? "servizio"
                    : product.Kind == "ricarica" ? "ricarica"
                    : product.Kind == "ricambio" ? "ricambio" : "prodotto",
                VatCode = product.VatCode,
                VatRate = product.VatRate,
                Quantity = 1,
            });
        }
        // Stock at zero or below only warns; the line stays in the cart.
        if (product.ManageStock && product.QuantityAt(SiteCode) <= 0)
            Notifier.Warning($"Attenzione: giacenza {product.QuantityAt(SiteCode):0.##} per «{product.Description}» in questa sede.");
    }

    [RelayCommand]
    private void AddFreeLine()
    {
        // Cancelling either prompt, or entering a price that fails to parse, adds nothing and
        // shows no message.
        var desc = Dialogs.Prompt("Riga libera", "Descrizione del servizio o articolo non a catalogo:");
        if (string.IsNullOrWhiteSpace(desc)) return;
        var priceText = Dialogs.Prompt("Riga libera", "Prezzo unitario (IVA inclusa):", "0,00");
        if (priceText is null || !Money.TryParseCents(priceText, out var price)) return;
        Cart.Add(new CartLine
        {
            Description = desc.Trim(),
            UnitPriceCents = price,
            ListPriceCents = price,
            Kind = "servizio",
            VatCode = "22",
            VatRate = 22,
            Quantity = 1,
        });
    }

    [RelayCommand]
    private void AddRecharge()
    {
        // The operator name may be empty; the final Trim drops the extra spaces in the
        // description.
        var amountText = Dialogs.Prompt("Ricarica telefonica", "Importo della ricarica:", "10,00");
        if (amountText is null || !Money.TryParseCents(amountText, out var amount)) return;
        var operatorName = Dialogs.Prompt("Ricarica telefonica", "Gestore (es. TIM, Vodafone, WindTre, Iliad):") ?? "";
        Cart.Add(new CartLine
        {
            Description = ("Ricarica " + operatorName.Trim() + " " + Money.Format(amount)).Trim(),
            UnitPriceCents = amount,
            ListPriceCents = amount,
            Kind = "ricarica",
            VatCode = "NS74",
            VatRate = 0,
            Quantity = 1,
        });
    }

    [RelayCommand]
    private void AddSca()
    {
        // The permission is checked again here even though the UI exposes CanSca.
        if (!CanSca)
        {
            Notifier.Warning("Voce SCA riservata all'amministratore.");
            return;
        }
        var amountText = Dialogs.Prompt("Voce interna SCA", "Importo:", "0,00");
        if (amountText is null || !Money.TryParseCents(amountText, out var amount)) return;
        Cart.Add(new CartLine
        {
            Description = "SCA",
            UnitPriceCents = amount,
            ListPriceCents = amount,
            Kind = "sca",
            VatCode = "SCA",
            VatRate = 0,
            Quantity = 1,
        });
    }

    [RelayCommand]
    private void RemoveLine(CartLine? line) { if (line is not null) Cart.Remove(line); }

    [RelayCommand]
    private void Plus(CartLine? line)
    {
        // Serial lines stay at quantity 1; plus is ignored for them.
        if (line is not null && line.SerialUnitId is null) line.Quantity += 1;
    }

    [RelayCommand]
    private void Minus(CartLine? line)
    {
        if (line is null) return;
        // Going below 1 removes the line instead of leaving a zero quantity.
        if (line.Quantity > 1) line.Quantity -= 1;
        else Cart.Remove(line);
    }

    [RelayCommand]
    private void LineDiscount(CartLine? line)
    {
        if (line is null) return;
        if (!CanDiscount)
        {
            Notifier.Warning("Sconti non consentiti con i tuoi permessi.");
            return;
        }
        // The prompt shows the line total before discount (TotalCents + DiscountCents). The
        // default is the current discount with the euro suffix removed, so it parses back
        // unchanged.
        var text = Dialogs.Prompt(
            "Sconto di riga",
            $"Sconto in euro sulla riga «{line.Description}» (totale riga {Money.Format(line.TotalCents + line.DiscountCents)}):",
            Money.Format(line.DiscountCents).Replace(" €", ""));
        // Negative input is clamped to 0; cancelling or bad text keeps the old discount.
        if (text is not null && Money.TryParseCents(text, out var cents))
            line.DiscountCents = Math.Max(0, cents);
    }

    // ===== Cliente =====

    [RelayCommand]
    private async Task SearchCustomers()
    {
        // Same two-character minimum as the product search.
        var q = CustomerQuery.Trim();
        if (q.Length < 2) { CustomerResults.Clear(); return; }
        await RunAsync(async () =>
        {
            var page = await Api.GetAsync<Page<CustomerDto>>($"api/v1/customers?q={Uri.EscapeDataString(q)}&pageSize=20");
            Replace(CustomerResults, page.Items);
        }, null, true);
    }

    [RelayCommand]
    private void PickCustomer(CustomerDto? customer)
    {
        // Picking a customer also clears the search box and the result list.
        Customer = customer;
        CustomerResults.Clear();
        CustomerQuery = "";
    }

    [RelayCommand]
    private void ClearCustomer() => Customer = null;

    // ===== Pagamenti =====

    [RelayCommand]
    private void AddPayment(Choice? method)
    {
        // A new payment is pre-filled with the remaining amount. Example: remaining 1250 creates
        // an entry of 1250; remaining 0 with existing payments shows a notice instead; an empty
        // payment list still gets a 0 entry.
        if (method is null) return;
        var suggestion = RemainingCents > 0 ? RemainingCents : 0L;
        if (suggestion == 0 && Payments.Count > 0) { Notifier.Info("Il totale è già coperto."); return; }
        Payments.Add(new PaymentEntry { Method = method.Code, AmountCents = suggestion });
    }

    [RelayCommand]
    private void CashTendered()
    {
        // The suggested amount received is the larger of remaining and total.
        var text = Dialogs.Prompt("Contanti ricevuti", $"Totale {Money.Format(TotalCents)}. Importo consegnato dal cliente:",
            Money.Format(Math.Max(RemainingCents, TotalCents)).Replace(" €", ""));
        if (text is null || !Money.TryParseCents(text, out var received)) return;
        // Only one cash entry is kept; a second tender overwrites its amount, and the amount is
        // stored even when it exceeds the total.
        var cash = Payments.FirstOrDefault(p => p.Method == "contanti");
        if (cash is null) Payments.Add(new PaymentEntry { Method = "contanti", AmountCents = received });
        else cash.AmountCents = received;
    }

    [RelayCommand]
    private void RemovePayment(PaymentEntry? payment) { if (payment is not null) Payments.Remove(payment); }

    // ===== Completa vendita =====

    [RelayCommand]
    private async Task Complete()
    {
        if (Cart.Count == 0) { Notifier.Warning("Il carrello è vuoto."); return; }
        // With a POS attempt on record, checkout needs an approved status and the same cart as
        // when the charge was started.
        if (_posRequestId is not null
            && (PosPayment?.Status != "approved" || _posCartFingerprint != CartFingerprint()))
        { Notifier.Warning("Verifica il tentativo POS e ripristina il carrello prima di completare la vendita."); return; }
        // With no payments, full cash is assumed; Payments.Add triggers Recompute synchronously,
        // so PaidCents already includes it at the next check.
        if (Payments.Count == 0) Payments.Add(new PaymentEntry { Method = "contanti", AmountCents = TotalCents });
        if (PaidCents < TotalCents)
        {
            Notifier.Warning("Mancano " + Money.Format(TotalCents - PaidCents) + " per completare il pagamento.");
            return;
        }
        // The discount is parsed with the same rule as Recompute, so the server receives the value
        // the totals were based on.
        var discount = Money.TryParseCents(DiscountText, out var c) ? Math.Max(0, c) : 0;
        // The request is built before posting, so its values survive the ResetCart that runs after
        // success.
        var request = new SaleCreateRequest(
            SiteCode,
            Customer?.Id,
            DocumentType?.Code ?? "vendita_banco",
            Cart.Select(l => l.ToRequest()).ToList(),
            discount,
            Payments.Select(p => p.ToRequest()).ToList(),
            Clean(Notes),
            _idempotencyKey ??= NewIdempotencyKey(),
            RepairId,
            RequestFiscal,
            Cart.Any(x => x.IsTelecom) ? _telecom : null,
            _posRequestId);
        // When the post fails with an "already registered" style message, the key is dropped so
        // the next attempt starts fresh; other failures keep it for an identical retry.
        if (!await RunAsync(async () =>
            {
                var sale = await Api.PostAsync<SaleDto>("api/v1/sales", request);
                LastSale = sale;
                // A successful post ends the use of this key.
                _idempotencyKey = null;
                var change = sale.ChangeDueCents > 0 ? " Resto: " + Money.Format(sale.ChangeDueCents) + "." : "";
                Notifier.Success("Vendita " + sale.DisplayNumber + " registrata: " + Money.Format(sale.TotalCents) + "." + change);
                if (sale.ChangeDueCents > 0)
                    Dialogs.Alert("Resto da consegnare: " + Money.Format(sale.ChangeDueCents), "Resto");
                // completed: true skips the POS guard, since the attempt has now been sent along
                // with this sale.
                ResetCart(completed: true);
                // Reads the flag from the request because ResetCart has just reset RequestFiscal.
                if (request.RequestFiscalPrint) await SendFiscal(sale);
                // The sale is added locally only when the history has already been loaded.
                if (History.Count > 0) History.Insert(0, sale);
            }) && Error is not null && Error.Contains("già registrata", StringComparison.OrdinalIgnoreCase))
        {
            _idempotencyKey = null;
        }
    }

    /// <summary>
    /// Returns the cart to its default state; without completed, it throws while a POS attempt is
    /// unresolved, before anything is cleared.
    /// </summary>
    private void ResetCart(bool completed = false)
    {
        if (!completed && PosUnresolved)
            throw new ValidationException("Pagamento POS da collegare o verificare: conserva il carrello corrente.");
        // Clearing the cart triggers Recompute, which zeroes the totals because the cart is now
        // empty.
        Cart.Clear();
        _telecom = null;
        Payments.Clear();
        Customer = null;
        DiscountText = "";
        Notes = null;
        RepairId = null;
        RepairReference = null;
        RequestFiscal = false;
        // The document type goes back to the first entry, like the constructor default.
        DocumentType = DocumentTypes[0];
        ProductResults.Clear();
        PosPayment = null;
        _posRequestId = null;
        _posCartFingerprint = null;
    }

    [RelayCommand]
    private void Clear()
    {
        // An unresolved POS attempt blocks clearing outright; a non-empty cart also needs
        // confirmation.
        if (PosUnresolved)
        { Notifier.Warning("Prima di svuotare il carrello verifica il pagamento POS."); return; }
        if (Cart.Count == 0 || Dialogs.Confirm("Svuotare il carrello?", "Conferma"))
        {
            ResetCart();
            _idempotencyKey = null;
        }
    }

    /// <summary>Precarica il carrello con la riparazione (riga servizio = totale), collegandolo alla fine.</summary>
    public async Task StartFromRepairAsync(RepairDto repair)
    {
        // Throws before changing anything if a POS attempt is unresolved; a new key is used
        // because this is a different sale.
        ResetCart();
        _idempotencyKey = null;
        RepairId = repair.Id;
        RepairReference = repair.DisplayNumber;
        // The price is the repair's balance due, sold as one service line at VAT 22.
        var amount = repair.BalanceDueCents;
        Cart.Add(new CartLine
        {
            Description = $"Riparazione {repair.DisplayNumber} · {repair.Brand} {repair.Model}".Trim(),
            UnitPriceCents = amount,
            ListPriceCents = amount,
            Kind = "servizio",
            VatCode = "22",
            VatRate = 22,
            Quantity = 1,
        });
        // If the customer can't be loaded, the cart stays without a customer and the repair line
        // remains.
        if (repair.CustomerId is { } cid)
        {
            try { Customer = await Api.GetAsync<CustomerDto>($"api/v1/customers/{cid}"); }
            catch (ApiException) { /* cliente non più visibile: resta ospite */ }
        }
        SelectedTab = 0; // Carrello
        // A missing confirmed total only warns; the proposed amount stays editable.
        if (repair.TotalCents is null)
            Notifier.Warning("Totale della riparazione non confermato: importo proposto dal preventivo meno l'acconto, modificabile nel carrello.");
    }

    // ===== Stampa e fiscale =====

    [RelayCommand]
    private async Task PrintReceipt(SaleDto? sale)
    {
        // Falls back to the last completed sale, then the selected history sale.
        sale ??= LastSale ?? SelectedSale;
        if (sale is null) return;
        await RunAsync(async () =>
        {
            App.Printing.Receipt(sale, await App.CompanyAsync(), Session.SiteName);
        }, "Ricevuta inviata alla stampante.");
    }

    [RelayCommand]
    private async Task SendFiscal(SaleDto? sale)
    {
        sale ??= LastSale ?? SelectedSale;
        if (sale is null) return;
        await RunAsync(async () =>
        {
            // The central fiscal service, when enabled, takes priority; its result is reported
            // once and never resent automatically.
            if (CentralFiscalConfigured)
            {
                var central = await Api.PostAsync<FiscalJobDto>($"api/v1/fiscal/sales/{sale.Id}/emit", new FiscalEmitRequest(PaymentMethod: null));
                if (central.Status == "printed")
                    Notifier.Success("Documento fiscale emesso: " + (central.ReceiptNumber ?? "numero da verificare") + ".");
                else
                    Notifier.Warning(central.Message ?? "Esito fiscale da verificare: nessun reinvio automatico.");
                if (History.Count > 0) await LoadHistoryAsync();
                return;
            }
            var fiscal = App.Printing.Fiscal();
            if (!fiscal.IsConfigured)
                throw new InvalidOperationException("Configurare e verificare il profilo ELA prima di inviare.");
            // The local path first opens a dispatch on the server; CanSend false means one is
            // already recorded, so nothing is sent.
            var dispatch = await Api.PostAsync<FiscalDispatchDto>($"api/v1/sales/{sale.Id}/fiscal/begin");
            if (!dispatch.CanSend)
            {
                Notifier.Warning("Invio già registrato (" + dispatch.Status + "). Verificare il registratore e riconciliare il documento: nessun reinvio automatico.");
                return;
            }
            try
            {
                // After the file is handed off, the server records it as "inviato" with the file
                // name as reference.
                var filePath = await fiscal.SendReceiptAsync(sale, default);
                await Api.PostAsync<FiscalDispatchDto>($"api/v1/sales/{sale.Id}/fiscal/result",
                    new FiscalResultRequest(dispatch.DispatchKey, "inviato", Reference: Path.GetFileName(filePath),
                        Note: "File consegnato a ELA; emissione da verificare sul registratore."));
                Notifier.Success("File consegnato a ELA. Verificare il documento emesso prima di confermarlo.");
            }
            catch
            {
                // On any failure the dispatch is marked "incerto" and errors from that report are
                // ignored; the original exception is rethrown so RunAsync reports it.
                try { await Api.PostAsync<FiscalDispatchDto>($"api/v1/sales/{sale.Id}/fiscal/result", new FiscalResultRequest(dispatch.DispatchKey, "incerto", Reference: null, Note: "Invio interrotto: verificare il registratore prima di qualsiasi altra operazione.")); } catch { }
                throw;
            }
        });
    }

    [RelayCommand]
    private async Task ReconcileFiscal(SaleDto? sale)
    {
        // Prefers the selected history sale over the last sale, the reverse of printing and fiscal
        // sending.
        sale ??= SelectedSale ?? LastSale;
        if (sale is null) return;
        // Both the document number and a verification note are required; cancelling or leaving
        // either blank aborts.
        var reference = Dialogs.Prompt("Conferma documento fiscale", "Numero del documento realmente emesso dal registratore:");
        if (string.IsNullOrWhiteSpace(reference)) return;
        var note = Dialogs.Prompt("Verifica emissione", "Descrivi la verifica effettuata sul registratore o sulla ricevuta:");
        if (string.IsNullOrWhiteSpace(note)) return;
        await RunAsync(async () =>
        {
            await Api.PostAsync<FiscalDispatchDto>($"api/v1/sales/{sale.Id}/fiscal/reconcile", new FiscalReconcileRequest(reference, note));
            await LoadHistoryAsync();
        }, "Documento riconciliato senza nuova stampa.");
    }

    // ===== Storico, annullo e reso =====

    [RelayCommand]
    private Task LoadHistory() => LoadHistoryAsync();

    private async Task LoadHistoryAsync()
    {
        await RunAsync(async () =>
        {
            // Reads every page of the date range, adding the escaped text filter only when
            // present.
            var url = $"api/v1/sales?pageSize=200&from={HistoryFrom}&to={HistoryTo}"
                + (string.IsNullOrWhiteSpace(HistoryQuery) ? "" : "&q=" + Uri.EscapeDataString(HistoryQuery.Trim()));
            var page = await Api.GetAllPagesAsync<SaleDto>(url);
            Replace(History, page.Items);
            HistoryTotal = page.Total;
            // The selection is re-bound by id to the fresh object, and becomes null if the sale is
            // no longer in the results.
            if (SelectedSale is not null)
                SelectedSale = History.FirstOrDefault(s => s.Id == SelectedSale.Id);
        }, null, true);
    }

    /// <summary>Seleziona una vendita dello storico (es. dal preventivo convertito).</summary>
    public void ShowSale(long id)
    {
        // Switches to the history tab and loads the sale in the background, adding it to the list
        // when it is not already there.
        SelectedTab = 1; // Storico
        _ = RunAsync(async () =>
        {
            var sale = await Api.GetAsync<SaleDto>($"api/v1/sales/{id}");
            if (!History.Any(s => s.Id == id)) History.Insert(0, sale);
            SelectedSale = History.First(s => s.Id == id);
        });
    }

    partial void OnSelectedSaleChanged(SaleDto? value)
    {
        // Only lines with quantity left to return are listed. Example: sold 3, returned 1 gives a
        // return line preset to 2.
        Replace(ReturnLines, value is null
            ? System.Linq.Enumerable.Empty<ReturnLine>()
            : value.Lines.Where(l => l.Quantity - l.ReturnedQuantity > 0).Select(l => new ReturnLine { Line = l, Quantity = l.Quantity - l.ReturnedQuantity }));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(CanReturn));
    }

    [RelayCommand]
    private async Task CancelSale()
    {
        // A non-blank reason is required; the sale's Version is sent with the request alongside
        // the reason.
        if (SelectedSale is null) return;
        var reason = Dialogs.Prompt(
            "Annullamento vendita",
            "Motivo dell'annullamento di " + SelectedSale.DisplayNumber + " (obbligatorio, resta nel registro):",
            null, true);
        if (string.IsNullOrWhiteSpace(reason)) return;
        await RunAsync(async () =>
        {
            var updated = await Api.PostAsync<SaleDto>($"api/v1/sales/{SelectedSale.Id}/cancel",
                new SaleCancelRequest(reason.Trim(), SelectedSale.Version));
            ReplaceInHistory(updated);
        }, "Vendita annullata; magazzino ripristinato.");
    }

    [RelayCommand]
    private async Task ReturnSelected()
    {
        if (SelectedSale is null) return;
        // Each selected quantity is capped at MaxQuantity; for example, 5 requested against a
        // maximum of 2 sends 2.
        var lines = ReturnLines.Where(l => l.Selected && l.Quantity > 0)
            .Select(l => new SaleReturnLine(l.Line.Id, Math.Min(l.Quantity, l.MaxQuantity))).ToList();
        if (lines.Count == 0) { Notifier.Warning("Seleziona almeno una riga da rendere."); return; }
        var reason = Dialogs.Prompt("Reso", "Motivo del reso:", null, true);
        if (string.IsNullOrWhiteSpace(reason)) return;
        await RunAsync(async () =>
        {
            var updated = await Api.PostAsync<SaleDto>($"api/v1/sales/{SelectedSale.Id}/return", new SaleReturnRequest(
                lines, RefundMethod?.Code ?? "contanti", Restock, reason.Trim(), SelectedSale.Version));
            ReplaceInHistory(updated);
        }, "Reso registrato.");
    }

    private void ReplaceInHistory(SaleDto updated)
    {
        // The updated sale replaces its old entry in place, or is inserted at the top. Setting
        // SelectedSale rebuilds ReturnLines from the new quantities.
        var index = History.ToList().FindIndex(s => s.Id == updated.Id);
        if (index >= 0) History[index] = updated;
        else History.Insert(0, updated);
        SelectedSale = updated;
    }

    /// <summary>
    /// Private response shapes read only by this class: fiscal status, POS status, and a product
    /// lookup whose Serial is null for items without a serial unit.
    /// </summary>
    private sealed record FiscalEnabledDto(bool Enabled, string Mode);
    private sealed record PosEnabledDto(bool Enabled, bool Verified);
    private sealed record LookupResult(ProductDto Product, SerialUnitDto? Serial);
}
