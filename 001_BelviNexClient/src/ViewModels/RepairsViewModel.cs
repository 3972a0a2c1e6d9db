/*
 * Runs the repairs screen: searching and listing repairs, creating and editing them through a
 * RepairDraft, changing status, adding notes and parts, asking suppliers for part quotes, showing
 * unlock data, printing forms and labels, managing the customer's online tracking link, and
 * handling attachments. Selected is the hub. Every write returns the updated RepairDto, and
 * ReplaceInResults puts it back in Results and reselects it. OnSelectedChanged rebuilds
 * transitions and attachments, and wipes per-repair panels only when the Id changes. Slow replies
 * are applied only if the selection, quote part or search they belong to is still current. Most
 * server calls are wrapped in RunAsync.
 */
using System.Collections.ObjectModel;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using static BelviNex.Printing.PrintDocuments;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelviNex.Client.ViewModels;

public sealed partial class RepairsViewModel : ViewModelBase, INavigationAware, IChangeAware
{
    /// <summary>
    /// Bound lists are refilled in place, through Replace or by index, so views keep the same
    /// collection instances.
    /// </summary>
    public ObservableCollection<RepairDto> Results { get; } = [];
    public ObservableCollection<CustomerDto> CustomerResults { get; } = [];
    public ObservableCollection<OperatorDto> Technicians { get; } = [];
    public ObservableCollection<Choice> Transitions { get; } = [];
    public ObservableCollection<ProductDto> PartResults { get; } = [];
    public ObservableCollection<AttachmentDto> Attachments { get; } = [];
    public ObservableCollection<SupplierQuoteDto> Quotes { get; } = [];
    public ObservableCollection<SupplierQuoteJobDto> QuoteJobs { get; } = [];
    /// <summary>
    /// The first entry has an empty code and means open repairs only. Then comes one entry per
    /// RepairStatus code, and "tutte" comes last to lift every limit. SearchAsync turns these codes
    /// into query parameters.
    /// </summary>
    public IReadOnlyList<Choice> StatusFilters { get; } =
        new[] { new Choice(string.Empty, "Aperte") }
            .Concat(RepairStatus.All.Select(s => new Choice(s, RepairStatus.Label(s))))
            .Append(new Choice("tutte", "Tutte"))
            .ToList();

    /// <summary>
    /// Fixed device categories offered to the draft form.
    /// </summary>
    public IReadOnlyList<string> DeviceTypes { get; } =
        ["Smartphone", "Tablet", "Notebook", "PC desktop", "Smartwatch", "Console", "Auricolari", "Altro"];

    [ObservableProperty] private string _query = "";
    /// <summary>
    /// Set to the first filter entry ("Aperte") in the constructor, so it is not null once
    /// construction ends.
    /// </summary>
    [ObservableProperty] private Choice _statusFilter = null!;
    [ObservableProperty] private int _total;
    [ObservableProperty] private RepairDto? _selected;
    [ObservableProperty] private RepairDraft? _draft;
    [ObservableProperty] private RepairSecretsDto? _secrets;
    [ObservableProperty] private RepairTrackingDto? _tracking;
    /// <summary>
    /// Id of the repair that Tracking was loaded for. SaveTracking compares it with the current
    /// selection before sending anything.
    /// </summary>
    private long? _trackingRepairId;
    [ObservableProperty] private string _customerOnlineMessage = "";
    [ObservableProperty] private string _trackingSummary = "Carica lo stato online della pratica.";
    [ObservableProperty] private string _customerQuery = "";
    [ObservableProperty] private string _partQuery = "";
    [ObservableProperty] private string _partQuantity = "1";
    /// <summary>
    /// Applies only to catalog parts. Free-text parts are always sent with ConsumeNow false.
    /// </summary>
    [ObservableProperty] private bool _partConsumeNow = true;
    [ObservableProperty] private string _freePartDescription = "";
    [ObservableProperty] private string _freePartPrice = "";
    [ObservableProperty] private string _eventNote = "";

    /// <summary>Ricambio di cui il pannello mostra i preventivi dei fornitori.</summary>
    [ObservableProperty] private RepairPartDto? _quotesPart;
    [ObservableProperty] private string _quotesStatus = "";

    /// <summary>
    /// Re-raised from OnQuotesPartChanged, because it has no backing field of its own.
    /// </summary>
    public bool HasQuotesPanel => QuotesPart is not null;

    /// <summary>Scarta le risposte di ricerche ormai superate.</summary>
    private int _searchSequence;
    /// <summary>
    /// One key per new draft, reused across retries of the same create and cleared once the server
    /// accepts it.
    /// </summary>
    private string? _idempotencyKey;

    public RepairsViewModel(AppServices app) : base(app)
    {
        // Registers a check under "riparazioni". It returns a message while a draft is open and
        // null otherwise, so an acceptance in progress is reported as unsaved work.
        app.Updates.RegisterBusyCheck("riparazioni",
            () => Draft is null ? null : "riparazione in accettazione non salvata");
        StatusFilter = StatusFilters[0];
    }

    public bool HasSelection => Selected is not null;
    public bool IsEditing => Draft is not null;
    public bool CanCreate => Can(Permission.RepairsCreate);
    public bool CanEdit => Can(Permission.RepairsEdit);
    public bool CanSecrets => Can(Permission.RepairsSecretsView);
    public bool CanCancel => Can(Permission.RepairsCancel);
    /// <summary>
    /// Delivery is offered only for repairs in status "pronto" whose operator can create sales.
    /// OnSelectedChanged re-raises this property on every selection change.
    /// </summary>
    public bool CanDeliver => Selected?.Status == "pronto" && Can(Permission.SalesCreate);
    public bool CanIncome => Selected is not null && !RepairStatus.IsClosed(Selected.Status) && Can(Permission.SalesCreate);

    public void OnNavigatedTo()
    {
        // These properties are computed on every read from Can(...), so raising them makes bound
        // controls re-evaluate permissions each time the screen is shown.
        foreach (var name in new[] { nameof(CanCreate), nameof(CanEdit), nameof(CanSecrets), nameof(CanCancel) })
        {
            OnPropertyChanged(name);
        }
        // Technicians and the first result page load once, while their lists are empty. Both calls
        // are fire-and-forget, and LoadTechniciansAsync swallows its own ApiException.
        if (Technicians.Count == 0)
        {
            _ = LoadTechniciansAsync();
        }
        if (Results.Count == 0)
        {
            _ = SearchAsync(false);
        }
    }

    public void OnChange(ChangeEventDto change)
    {
        // Any change notification for a repair triggers a fresh search that keeps the current
        // selection when possible.
        if (change.Entity == "repair")
        {
            _ = SearchAsync(true);
        }
    }

    partial void OnSelectedChanged(RepairDto? oldValue, RepairDto? newValue)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(CanDeliver));
        OnPropertyChanged(nameof(CanIncome));
        // ReplaceInResults reselects a refreshed copy with the same Id. That copy skips this reset
        // and keeps tracking, secrets and the quotes panel. Picking a different repair clears them
        // all.
        if (oldValue?.Id != newValue?.Id)
        {
            // Le informazioni cliente e il link seguono sempre una richiesta precisa.
            Tracking = null;
            _trackingRepairId = null;
            CustomerOnlineMessage = "";
            TrackingSummary = "Premi Stato online per attivare o consultare il link cliente.";
            // Dati di sblocco e preventivi erano della riparazione precedente: mai trascinarli.
            Secrets = null;
            QuotesPart = null;
            Quotes.Clear();
            QuoteJobs.Clear();
            QuotesStatus = "";

        }
        // Transitions are recomputed on every selection change, including same-Id refreshes,
        // because the status may have moved. The workflow also receives the admin flag. With no
        // selection the list is emptied.
        Replace(Transitions, newValue is null
            ? Enumerable.Empty<Choice>()
            : RepairWorkflow.AllowedTargets(newValue.Status, Session.IsAdmin).Select(s => new Choice(s, RepairStatus.Label(s))));
        if (newValue is not null)
        {
            // Attachments reload for each new selection. LoadAttachmentsAsync drops replies for a
            // repair that is no longer selected.
            _ = LoadAttachmentsAsync(newValue.Id);
        }
        else
        {
            Attachments.Clear();
        }
    }

    partial void OnDraftChanged(RepairDraft? value) => OnPropertyChanged(nameof(IsEditing));

    partial void OnQuotesPartChanged(RepairPartDto? value) => OnPropertyChanged(nameof(HasQuotesPanel));

    private async Task LoadTechniciansAsync()
    {
        try
        {
            var list = await Api.GetAsync<List<OperatorDto>>("api/v1/operators");
            // Only active operators are offered as technicians.
            Replace(Technicians, list.Where(o => o.Active));
        }
        catch (ApiException)
        {
            // L'errore di rete è già stato mostrato dal viewmodel corrente; non lasciamo un'eccezione async non osservata.
        }
    }

    private async Task LoadAttachmentsAsync(long repairId)
    {
        try
        {
            var attachments = await Api.GetAsync<List<AttachmentDto>>($"api/v1/attachments?refType=repair&refId={repairId}");
            // Only the reply for the repair still selected updates the list.
            if (Selected?.Id != repairId)
            {
                return;
            }
            Replace(Attachments, attachments);
        }
        catch (ApiException)
        {
            // La schermata resta utilizzabile; l'utente vede già l'errore di rete se l'azione dipendeva dai dati.
        }
    }

    [RelayCommand]
    private Task Search() => SearchAsync();

    private async Task SearchAsync(bool keepSelection = false)
    {
        // Each call takes a new number. If search A gets 1 and search B gets 2 before A replies,
        // A's reply finds 1 != 2 and is dropped, so older results never overwrite newer ones.
        var sequence = ++_searchSequence;
        await RunAsync(async () =>
        {
            var q = "api/v1/repairs?pageSize=300";
            // Query examples: filter "tutte" with no text gives "...&activeOnly=false". Status
            // code X gives "...&status=X&activeOnly=false". The open filter with text "abc" gives
            // "...&q=abc&activeOnly=false", so text searches also reach closed repairs.
            if (StatusFilter.Code == "tutte")
            {
                q += "&activeOnly=false";
            }
            else if (!string.IsNullOrEmpty(StatusFilter.Code))
            {
                q += "&status=" + StatusFilter.Code + "&activeOnly=false";
            }
            if (!string.IsNullOrWhiteSpace(Query))
            {
                // A status filter or "tutte" has already lifted the open-only limit.
                q += "&q=" + Uri.EscapeDataString(Query.Trim()) + (string.IsNullOrEmpty(StatusFilter.Code) ? "&activeOnly=false" : "");
            }
            // All pages are fetched, with 300 rows per request.
            var page = await Api.GetAllPagesAsync<RepairDto>(q);
            if (sequence != _searchSequence)
            {
                return;
            }
            // The id is read before Results is replaced, because the old selected object will no
            // longer be in the list.
            var selectedId = Selected?.Id;
            Replace(Results, page.Items);
            Total = page.Total;
            if (keepSelection && selectedId is not null)
            {
                // When the selected repair is missing from the new results, the previous object
                // stays selected instead of clearing the detail panel.
                Selected = Results.FirstOrDefault(r => r.Id == selectedId) ?? Selected;
            }
        }, showError: true);
    }

    /// <summary>Seleziona una riparazione dalla ricerca globale (riga fuori pagina compresa).</summary>
    public void Select(long id) => RunAsync(async () =>
    {
        var r = await Api.GetAsync<RepairDto>($"api/v1/repairs/{id}");
        var existing = Results.FirstOrDefault(x => x.Id == id);
        if (existing is not null)
        {
            Results[Results.IndexOf(existing)] = r;
        }
        else
        {
            Results.Insert(0, r);
        }
        Selected = r;
    });

    [RelayCommand]
    private void New()
    {
        if (!CanCreate)
        {
            return;
        }
        // A blank draft switches the screen into edit mode through OnDraftChanged, and it gets a
        // new idempotency key.
        Draft = new RepairDraft();
        CustomerResults.Clear();
        _idempotencyKey = NewIdempotencyKey();
    }

    [RelayCommand]
    private void Edit()
    {
        if (Selected is null || !CanEdit)
        {
            return;
        }
        // The draft is a copy built from the selected repair, so Selected stays unchanged until
        // Save returns the server version.
        Draft = RepairDraft.From(Selected, Technicians);
    }

    [RelayCommand]
    private void CancelEdit() => Draft = null;

    [RelayCommand]
    private async Task SearchCustomers()
    {
        // Queries shorter than two characters after trimming clear the list and send no request.
        var q = CustomerQuery.Trim();
        if (q.Length < 2)
        {
            CustomerResults.Clear();
            return;
        }
        await RunAsync(async () =>
        {
            var page = await Api.GetAsync<Page<CustomerDto>>($"api/v1/customers?q={Uri.EscapeDataString(q)}&pageSize=20");
            Replace(CustomerResults, page.Items);
        }, showError: true);
    }

    [RelayCommand]
    private void PickCustomer(CustomerDto? customer)
    {
        if (Draft is null)
        {
            return;
        }
        // A null customer is accepted and clears the draft's customer.
        Draft.Customer = customer;
        CustomerResults.Clear();
        CustomerQuery = "";
    }

    [RelayCommand]
    private async Task Save()
    {
        if (Draft is null)
        {
            return;
        }
        // A ValidationException escaping this block, such as one thrown while building the
        // request, is shown both in Error and as a notification.
        try
        {
            if (Draft.IsNew)
            {
                // The ??= keeps the key from an earlier failed attempt. A retry after a timeout
                // therefore sends the same key, and it is only cleared once the POST succeeds.
                var request = Draft.ToCreate(SiteCode, _idempotencyKey ??= NewIdempotencyKey());
                await RunAsync(async () =>
                {
                    var created = await Api.PostAsync<RepairDto>("api/v1/repairs", request);
                    _idempotencyKey = null;
                    Draft = null;
                    Results.Insert(0, created);
                    Selected = created;
                    Notifier.Success($"Riparazione {created.DisplayNumber} registrata.");
                    // L'operatore stampa l'accettazione subito: fa un solo clic dalla schermata.
                    if (Dialogs.Confirm("Stampare modulo di accettazione e poi etichetta?", "Stampa"))
                    {
                        // The awaited result of the first RunAsync gates the second one, so the
                        // label is queued only when queuing the acceptance form succeeded.
                        if (await RunAsync(async () =>
                            {
                                App.Printing.RepairDocument(created, await App.CompanyAsync(), Session.SiteName, delivery: false);
                            }, "Modulo di accettazione accodato."))
                        {
                            await RunAsync(() =>
                            {
                                App.Printing.RepairLabel(created);
                                return Task.CompletedTask;
                            }, "Etichetta accodata. Se manca, usa la ristampa della sola etichetta.");
                        }
                    }
                });
            }
            else
            {
                // A plain edit sends no status change, note or cancel reason.
                var request = Draft.ToUpdate(null, null, null);
                await RunAsync(async () =>
                {
                    var updated = await Api.PutAsync<RepairDto>($"api/v1/repairs/{Draft.Id}", request);
                    Draft = null;
                    ReplaceInResults(updated);
                }, "Riparazione aggiornata.");
            }
        }
        catch (ValidationException e)
        {
            Error = e.Message;
            Notifier.Error(e.Message);
        }
    }

    [RelayCommand]
    private async Task ChangeStatus(Choice? target)
    {
        if (Selected is null || target is null)
        {
            return;
        }
        string? cancelReason = null;
        // Cancelling needs a reason. An empty or dismissed prompt stops the action before anything
        // is sent.
        if (target.Code == "annullato")
        {
            cancelReason = Dialogs.Prompt("Annullamento", "Motivo dell'annullamento (obbligatorio):");
            if (string.IsNullOrWhiteSpace(cancelReason))
            {
                return;
            }
        }
        // Delivering a repair with no total first asks for one, pre-filled with the formatted
        // estimate without its " €" suffix when an estimate exists. Input that is dismissed or
        // fails Money.TryParseCents sends nothing, and the method returns early in both cases.
        if (target.Code == "consegnato" && Selected.TotalCents is null)
        {
            var total = Dialogs.Prompt("Consegna", "Totale della riparazione (obbligatorio per la consegna):",
                Selected.EstimateCents is null ? "" : Money.Format(Selected.EstimateCents.Value).Replace(" €", ""), false);
            if (total is not null && Money.TryParseCents(total, out var cents))
            {
                var draft = RepairDraft.From(Selected, Technicians);
                // The parsed cents are formatted again, so the draft's TotalText is in the form
                // its update conversion expects.
                draft.TotalText = Money.Format(cents).Replace(" €", "");
                await RunAsync(async () =>
                {
                    var updated = await Api.PutAsync<RepairDto>($"api/v1/repairs/{Selected.Id}",
                        draft.ToUpdate(target.Code, Clean(EventNote), null));
                    ReplaceInResults(updated);
                }, "Riparazione consegnata.");
                // The note is cleared after the request, whether or not it succeeded.
                EventNote = "";
            }
            return;
        }
        // Other transitions send the current repair data unchanged, plus the target status, the
        // event note and the optional cancel reason.
        var current = RepairDraft.From(Selected, Technicians);
        await RunAsync(async () =>
        {
            var updated = await Api.PutAsync<RepairDto>($"api/v1/repairs/{Selected.Id}",
                current.ToUpdate(target.Code, Clean(EventNote), cancelReason));
            ReplaceInResults(updated);
        }, $"Stato: {RepairStatus.Label(target.Code)}.");
        EventNote = "";
    }

    [RelayCommand]
    private async Task AddNote()
    {
        // A note needs non-blank text. It is sent trimmed with no status change.
        if (Selected is null || string.IsNullOrWhiteSpace(EventNote))
        {
            return;
        }
        var current = RepairDraft.From(Selected, Technicians);
        await RunAsync(async () =>
        {
            var updated = await Api.PutAsync<RepairDto>($"api/v1/repairs/{Selected.Id}",
                current.ToUpdate(null, EventNote.Trim(), null));
            ReplaceInResults(updated);
        }, "Nota aggiunta.");
        EventNote = "";
    }

    [RelayCommand]
    private async Task SearchParts()
    {
        var q = PartQuery.Trim();
        if (q.Length < 2)
        {
            PartResults.Clear();
            return;
        }
        await RunAsync(async () =>
        {
            // Part search is scoped to the current site and capped at 20 results.
            var page = await Api.GetAsync<Page<ProductDto>>($"api/v1/products?q={Uri.EscapeDataString(q)}&pageSize=20&siteCode={SiteCode}");
            Replace(PartResults, page.Items);
        }, showError: true);
    }

    [RelayCommand]
    private async Task AddPart(ProductDto? product)
    {
        if (Selected is null)
        {
            return;
        }
        // Commas become dots before parsing with invariant culture. "2,5" becomes 2.5, while "0",
        // "-1" or unreadable text fall back to 1.
        if (!double.TryParse(PartQuantity.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var qty) || qty <= 0)
        {
            qty = 1;
        }
        RepairPartRequest request;
        if (product is not null)
        {
            // Catalog parts take the product id and its list price, and follow the PartConsumeNow
            // choice.
            request = new RepairPartRequest(product.Id, null, qty, product.PriceCents, PartConsumeNow);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(FreePartDescription))
            {
                Notifier.Warning("Descrizione del ricambio mancante.");
                return;
            }
            // Free-text parts need a description. An unparseable or empty price is sent as null.
            request = new RepairPartRequest(null, FreePartDescription.Trim(), qty,
                Money.TryParseCents(FreePartPrice, out var c) ? c : null, ConsumeNow: false);
        }
        await RunAsync(async () =>
        {
            var updated = await Api.PostAsync<RepairDto>($"api/v1/repairs/{Selected.Id}/parts", request);
            ReplaceInResults(updated);
            // The part inputs are reset only inside the success path, so a failed add keeps what
            // was typed.
            PartResults.Clear();
            PartQuery = "";
            FreePartDescription = "";
            FreePartPrice = "";
            PartQuantity = "1";
        }, "Ricambio aggiunto.");
    }

    [RelayCommand]
    private async Task SetPartStatus(object? parameter)
    {
        if (Selected is null || parameter is not RepairPartDto part)
        {
            return;
        }
        // A part that is "prenotato" is consumed. A part in any other status is released, after
        // the user confirms that stock will be restored.
        var target = part.Status == "prenotato" ? "consumato" : "rilasciato";
        if (target == "rilasciato"
            && !Dialogs.Confirm("Rilasciare il ricambio e ripristinare la giacenza?", "Conferma"))
        {
            return;
        }
        await RunAsync(async () =>
        {
            var updated = await Api.PostAsync<RepairDto>($"api/v1/repairs/{Selected.Id}/parts/{part.Id}/{target}", null);
            ReplaceInResults(updated);
        }, target == "consumato" ? "Ricambio scaricato dal magazzino." : "Ricambio rilasciato.");
    }

    // ------------------------------------------------------------ preventivi dai fornitori

    [RelayCommand]
    private async Task RequestQuotes(object? parameter)
    {
        if (Selected is null || parameter is not RepairPartDto part || !CanEdit)
        {
            return;
        }
        // QuotesPart is set before the request so the panel opens immediately, and it serves as
        // the marker checked after the await.
        QuotesPart = part;
        await RunAsync(async () =>
        {
            var job = await Api.PostAsync<SupplierQuoteJobDto>("api/v1/carriers/supplier-quotes",
                new SupplierQuoteRequest(part.Id, ""));
            // L'utente potrebbe aver cambiato ricambio durante l'attesa.
            if (QuotesPart?.Id != part.Id)
            {
                return;
            }
            // Queued or working jobs are described as waiting for the authorised PC. Any other
            // status is shown as the last request's outcome.
            QuotesStatus = job.Status is "queued" or "working"
                ? $"Richiesta «{job.Query}» in attesa dell'estensione sul PC autorizzato (stato: {job.Status})."
                : $"Ultima richiesta: {job.Status}.";
            // After the job is created the panel reloads stored quotes and jobs for the same part.
            await LoadQuotesAsync(part.Id);
        });
    }

    /// <summary>Rilegge preventivi e richieste senza inviarne di nuove.</summary>
    [RelayCommand]
    private Task ShowQuotes(object? parameter)
    {
        if (parameter is not RepairPartDto part)
        {
            return Task.CompletedTask;
        }
        QuotesPart = part;
        // Loads only. No new supplier request is created.
        return RunAsync(() => LoadQuotesAsync(part.Id), showError: true);
    }

    [RelayCommand]
    private Task ReloadQuotes()
        => QuotesPart is null ? Task.CompletedTask : RunAsync(() => LoadQuotesAsync(QuotesPart.Id), showError: true);

    [RelayCommand]
    private void CloseQuotes() => QuotesPart = null;

    [RelayCommand]
    private void OpenQuote(SupplierQuoteDto? quote)
    {
        // Quotes without a product URL are ignored.
        if (!string.IsNullOrEmpty(quote?.ProductUrl))
        {
            Dialogs.OpenUrl(quote.ProductUrl);
        }
    }

    /// <summary>
    /// No try/catch: errors reach the RunAsync wrapper of the caller. Results for a part no longer
    /// shown in the panel are dropped.
    /// </summary>
    private async Task LoadQuotesAsync(long partId)
    {
        var result = await Api.GetAsync<QuotesEnvelope>($"api/v1/carriers/supplier-quotes/{partId}");
        if (QuotesPart?.Id != partId)
        {
            return;
        }
        Replace(QuoteJobs, result.Jobs);
        Replace(Quotes, result.Quotes);
        // A pending job takes precedence in the status line. The query and the working or queued
        // state are reported, with a hint to reload later.
        var pending = result.Jobs.FirstOrDefault(j => j.Status is "queued" or "working");
        if (pending is not null)
        {
            QuotesStatus = $"Richiesta «{pending.Query}» "
                + (pending.Status == "working" ? "in elaborazione sul PC autorizzato" : "in coda: serve l'estensione Chrome in linea")
                + ". Premi «Aggiorna» fra qualche istante.";
        }
        else if (result.Jobs.Count > 0)
        {
            // Without a pending job, Jobs[0] is reported. A completed job lists per-supplier
            // counts, e.g. Suppliers {A: 3, B: 0} gives "(A: 3, B: 0)". Any other status shows its
            // Error, or "nessun dettaglio".
            var last = result.Jobs[0];
            QuotesStatus = last.Status == "completed"
                ? $"{result.Quotes.Count} preventivi ricevuti ({string.Join(", ", last.Suppliers.Select(kv => $"{kv.Key}: {kv.Value}"))})."
                : $"Ultima richiesta {last.Status}: {last.Error ?? "nessun dettaglio"}.";
        }
        else
        {
            // With no jobs at all, the text depends only on whether any quotes are stored.
            QuotesStatus = result.Quotes.Count == 0
                ? "Nessun preventivo per questo ricambio: premi «Chiedi preventivi» per interrogare i fornitori tramite l'estensione."
                : $"{result.Quotes.Count} preventivi.";
        }
    }

    [RelayCommand]
    private async Task ShowSecrets()
    {
        if (Selected is null)
        {
            return;
        }
        // Operators without the secrets permission get a warning instead of a request.
        if (!CanSecrets)
        {
            Notifier.Warning("Dati di sblocco riservati ai tecnici autorizzati.");
            return;
        }
        // Acts as a toggle: a second press hides loaded secrets without calling the server.
        if (Secrets is not null)
        {
            Secrets = null;
            return;
        }
        await RunAsync(async () =>
        {
            // The server may return null, meaning nothing is stored. Secrets stays null and the
            // user is told so.
            Secrets = await Api.GetAsync<RepairSecretsDto?>($"api/v1/repairs/{Selected.Id}/secrets");
            if (Secrets is null)
            {
                Notifier.Info("Nessun dato di sblocco registrato per questa riparazione.");
            }
        });
    }

    [RelayCommand]
    private async Task PrintLabel()
    {
        if (Selected is null)
        {
            return;
        }
        await RunAsync(() =>
        {
            App.Printing.RepairLabel(Selected);
            return Task.CompletedTask;
        }, "Etichetta accodata a Windows.");
    }

    [RelayCommand]
    private async Task PrintAcceptance()
    {
        if (Selected is null)
        {
            return;
        }
        // The repair is captured before any await, so changing the selection mid-print cannot
        // switch which repair is printed.
        var repair = Selected;
        await RunAsync(async () =>
        {
            App.Printing.RepairDocument(await ForCustomerPrint(repair), await App.CompanyAsync(), Session.SiteName, delivery: false);
        }, "Modulo di accettazione inviato.");
    }

    [RelayCommand]
    private async Task PrintDelivery()
    {
        if (Selected is null)
        {
            return;
        }
        var repair = Selected;
        await RunAsync(async () =>
        {
            App.Printing.RepairDocument(await ForCustomerPrint(repair), await App.CompanyAsync(), Session.SiteName, delivery: true);
        }, "Ricevuta di consegna inviata.");
    }

    /// <summary>
    /// I moduli stampati riportano il link cliente solo quando il sito lo ha confermato.
    /// </summary>
    private async Task<RepairDto> ForCustomerPrint(RepairDto repair)
    {
        // A fresh tracking read is made on every print. The record copy carries the link only when
        // the site has confirmed it, and the URL is set to null otherwise.
        var online = await Api.GetAsync<RepairTrackingDto>($"api/v1/repairs/{repair.Id}/tracking");
        return repair with { TrackingUrl = online.Confirmed ? online.Url : null };
    }

    private void ShowTracking(long id, RepairTrackingDto state)
    {
        // Replies for a repair that is no longer selected are ignored, so its link and message
        // never show on another repair.
        if (Selected?.Id != id)
        {
            return;
        }
        _trackingRepairId = id;
        Tracking = state;
        CustomerOnlineMessage = state.Message;
        // The summary picks the first match: a reported LastError, then confirmed, then enabled
        // but unconfirmed, then never activated (Version 0), and finally disabled.
        TrackingSummary = state.LastError
            ?? (state.Confirmed
                ? "Link pronto. Stati aggiornati automaticamente; puoi copiarlo o ristampare il modulo di accettazione."
                : state.Enabled
                    ? "In attesa di conferma dal sito. Il link non è ancora pronto da consegnare."
                    : state.Version == 0
                        ? "Stato online non attivato. Scrivi solo informazioni destinate al cliente."
                        : "Disattivato nel gestionale. La revoca online è effettiva dopo la sincronizzazione; verifica eventuali errori.");
    }

    [RelayCommand]
    private async Task LoadTracking()
    {
        if (Selected is not { } repair)
        {
            return;
        }
        await RunAsync(async () =>
        {
            // The id is captured before the await and passed to ShowTracking, which discards the
            // reply if the selection has moved.
            var id = repair.Id;
            var state = await Api.GetAsync<RepairTrackingDto>($"api/v1/repairs/{repair.Id}/tracking");
            ShowTracking(id, state);
        });
    }

    [RelayCommand]
    private Task PublishTracking() => SaveTracking(enabled: true);

    [RelayCommand]
    private Task RevokeTracking()
    {
        if (!Dialogs.Confirm("Disattivare il link cliente? La revoca sarà effettiva quando il sito confermerà l’aggiornamento.",
            "Stato online"))
        {
            return Task.CompletedTask;
        }
        return SaveTracking(enabled: false);
    }

    [RelayCommand]
    private Task RenewTracking()
    {
        if (!Dialogs.Confirm("Generare un nuovo link? Dopo la conferma del sito il precedente non funzionerà più e dovrai consegnare il nuovo al cliente.",
            "Nuovo link"))
        {
            return Task.CompletedTask;
        }
        return SaveTracking(enabled: true, renew: true);
    }

    private async Task SaveTracking(bool enabled, bool renew = false)
    {
        if (!CanEdit || Selected is not { } repair)
        {
            return;
        }
        // Writes need the tracking state of this exact repair. If none is loaded, or it belongs to
        // another repair, the first press only loads it, and the user acts again. The request then
        // carries the Version from that loaded state.
        if (Tracking is null || _trackingRepairId != repair.Id)
        {
            await LoadTracking();
            return;
        }
        // The customer message comes from the editable field and is sent with every enable,
        // disable or renew.
        var request = new RepairTrackingRequest(Tracking.Version, enabled, CustomerOnlineMessage, renew);
        await RunAsync(async () =>
        {
            var id = repair.Id;
            var state = await Api.PutAsync<RepairTrackingDto>($"api/v1/repairs/{repair.Id}/tracking", request);
            ShowTracking(id, state);
        });
    }

    [RelayCommand]
    private async Task SyncTracking()
    {
        if (!CanEdit || Selected is not { } repair)
        {
            return;
        }
        await RunAsync(async () =>
        {
            var id = repair.Id;
            // Asks the server to push the link state now. The reply is shown like any other
            // tracking read.
            var state = await Api.PostAsync<RepairTrackingDto>($"api/v1/repairs/{repair.Id}/tracking/sync", null);
            ShowTracking(id, state);
        });
    }

    [RelayCommand]
    private async Task CopyTrackingLink()
    {
        if (Selected is not { } repair)
        {
            return;
        }
        await RunAsync(async () =>
        {
            // The state is read again instead of trusting what is shown, so only a link the site
            // has confirmed can reach the clipboard.
            var state = await Api.GetAsync<RepairTrackingDto>($"api/v1/repairs/{repair.Id}/tracking");
            ShowTracking(repair.Id, state);
            if (!state.Confirmed || state.Url is null)
            {
                // Throwing ends the action before the clipboard is written.
                throw new ValidationException("Attendi la conferma del sito prima di consegnare il link.");
            }
            System.Windows.Clipboard.SetText(state.Url);
        }, "Link personale copiato. Condividilo soltanto con il cliente della pratica.");
    }

    [RelayCommand]
    private async Task Deliver()
    {
        if (Selected is null)
        {
            return;
        }
        // Incasso e consegna passano dalla cassa.
        await Shell.NavigateTo<SalesViewModel>().StartFromRepairAsync(Selected);
    }

    [RelayCommand]
    private async Task AttachFile()
    {
        if (Selected is null)
        {
            return;
        }
        var file = Dialogs.OpenFile("Immagini e documenti|*.jpg;*.jpeg;*.png;*.pdf;*.heic|Tutti i file|*.*",
            "Allega foto o documento");
        if (file is null)
        {
            return;
        }
        await RunAsync(async () =>
        {
            await using var stream = File.OpenRead(file);
            // Content type comes only from the extension. Anything not listed, including the
            // ".heic" offered in the file dialog, is sent as application/octet-stream.
            var contentType = Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".pdf" => "application/pdf",
                _ => "application/octet-stream",
            };
            await Api.UploadAsync("repair", Selected.Id, Path.GetFileName(file), stream, contentType);
            // The list is reloaded after upload, with the same guard against a changed selection.
            await LoadAttachmentsAsync(Selected.Id);
        }, "Allegato caricato.");
    }

    [RelayCommand]
    private async Task OpenAttachment(AttachmentDto? attachment)
    {
        if (attachment is null)
        {
            return;
        }
        await RunAsync(async () =>
        {
            var bytes = await Api.DownloadAsync($"api/v1/attachments/{attachment.Id}");
            // Each attachment gets its own temp folder named after its id, so files with the same
            // name from different attachments do not collide.
            var dir = Path.Combine(Path.GetTempPath(), "BelviNex", attachment.Id.ToString());
            Directory.CreateDirectory(dir);
            // GetFileName drops any folders in the stored name, and the check below rejects names
            // that still leave the folder. For example, ".." resolves to the parent of dir, its
            // directory name differs from dir, and a ValidationException is thrown.
            var path = Path.GetFullPath(Path.Combine(dir, Path.GetFileName(attachment.FileName)));
            if (!string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
            {
                throw new ValidationException("Nome dell'allegato non valido.");
            }
            await File.WriteAllBytesAsync(path, bytes);
            // The shell opens the file with the default program for its extension.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        });
    }

    /// <summary>
    /// Each server write ends here. The updated row replaces its old copy by index, or goes to the
    /// top if it was not listed, and is reselected. Because the Id matches, per-repair panels stay
    /// open.
    /// </summary>
    private void ReplaceInResults(RepairDto updated)
    {
        var existing = Results.FirstOrDefault(r => r.Id == updated.Id);
        if (existing is not null)
        {
            Results[Results.IndexOf(existing)] = updated;
        }
        else
        {
            Results.Insert(0, updated);
        }
        Selected = updated;
    }

    /// <summary>
    /// Shape of the supplier-quotes reply: request jobs and the quotes received for one part.
    /// </summary>
    private sealed record QuotesEnvelope(
        IReadOnlyList<SupplierQuoteJobDto> Jobs, IReadOnlyList<SupplierQuoteDto> Quotes);
}
