/*
 * Backs the settings screen. On navigation it loads two kinds of values: company data, operator
 * share, retention days, portals, VAT codes and markup rules come from the server, while printer
 * choices and fiscal-print templates come from this workstation's user settings. It then loads
 * server status and backups when the user has server control. Commands write each group back
 * separately: server settings go through PUT calls, VAT codes and rules through their own
 * endpoints, and printers and fiscal templates into local user settings. Server-side saves call
 * InvalidateServerSettings so later reads fetch fresh values.
 */
using System.Net.Http;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Printing;

namespace BelviNex.Client.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase, INavigationAware
{
    /// <summary>
    /// Company fields are filled from the "company" setting in LoadAsync. SaveCompany writes them
    /// back trimmed, as one object. A missing setting leaves every field empty.
    /// </summary>
    [ObservableProperty] private string _companyName = "";
    [ObservableProperty] private string _companyVat = "";
    [ObservableProperty] private string _companyAddress = "";
    [ObservableProperty] private string _companyZip = "";
    [ObservableProperty] private string _companyCity = "";
    [ObservableProperty] private string _companyPhone = "";
    [ObservableProperty] private string _companyEmail = "";
    [ObservableProperty] private string _companyWebsite = "";
    /// <summary>Quota aggregata spettante all'operatore, in percentuale (0-100).</summary>
    [ObservableProperty] private string _operatorSharePercent = "5";
    /// <summary>Giorni di conservazione dei codici di sblocco salvati.</summary>
    [ObservableProperty] private string _secretsRetentionDays = "180";

    /// <summary>
    /// True only when the stored server text is exactly true. SaveCompany writes it back as a bare
    /// true or false.
    /// </summary>
    [ObservableProperty] private bool _simplifiedDefault;

    /// <summary>
    /// Filled from import.reference_date with surrounding JSON quotes trimmed.
    /// </summary>
    [ObservableProperty] private string _referenceDate = "";
    /// <summary>
    /// Free text that Simulate parses to cents with Money.TryParseCents. An unparsable value only
    /// raises a warning and makes no request.
    /// </summary>
    [ObservableProperty] private string _simulateCost = "";

    [ObservableProperty] private VatCodeDto? _selectedVat;
    [ObservableProperty] private MarkupRuleDto? _selectedRule;
    /// <summary>
    /// Non-null while a rule is being created or edited. Its change handler raises IsEditingRule,
    /// and CancelRule or a successful SaveRule set it back to null.
    /// </summary>
    [ObservableProperty] private MarkupRuleDraft? _ruleDraft;
    [ObservableProperty] private PriceSuggestionDto? _simulation;
    public ObservableCollection<VatCodeDto> VatCodes { get; } = [];
    public ObservableCollection<MarkupRuleDto> Rules { get; } = [];

    /// <summary>
    /// Replaced from App.Printing.Printers() in LoadAsync. The three selections are matched by name
    /// against the user's default printer names, so a default that is no longer listed leaves its
    /// selection null.
    /// </summary>
    public ObservableCollection<PrinterInfo> Printers { get; } = [];
    [ObservableProperty] private PrinterInfo? _labelPrinter;
    [ObservableProperty] private PrinterInfo? _receiptPrinter;
    [ObservableProperty] private PrinterInfo? _documentPrinter;
    /// <summary>
    /// Label size and margins are held as millimetre text. A comma decimal separator is accepted
    /// because parsing swaps it for a dot. The defaults 2 and 1,5 match the ones
    /// OnLabelPrinterChanged restores when a printer has no saved profile.
    /// </summary>
    [ObservableProperty] private string _labelPaperName = "";
    [ObservableProperty] private string _labelWidth = "";
    [ObservableProperty] private string _labelHeight = "";
    [ObservableProperty] private bool _labelLandscape;
    [ObservableProperty] private string _labelLeft = "2";
    [ObservableProperty] private string _labelRight = "2";
    [ObservableProperty] private string _labelTop = "1,5";
    [ObservableProperty] private string _labelBottom = "1,5";
    /// <summary>
    /// Driver ticket XML from the last profile read from the driver or from user settings. It is
    /// not shown in the form; it is only carried into the profile that LabelProfileFromForm builds.
    /// </summary>
    private string? _labelTicket;
    /// <summary>
    /// Fiscal path, templates and JSON maps are stored per workstation in User.Filters under
    /// fiscal.* keys. The maps default to an empty JSON object so SavePrinters can deserialize
    /// them.
    /// </summary>
    [ObservableProperty] private string _elaPath = "";
    [ObservableProperty] private string _elaTemplate = "";
    [ObservableProperty] private string _elaPaymentTemplate = "";
    [ObservableProperty] private string _elaPaymentMap = "{}";
    [ObservableProperty] private string _elaDepartmentMap = "{}";

    public ObservableCollection<BackupInfo> Backups { get; } = [];
    /// <summary>
    /// Input fields for AddPortal, cleared once a portal has been added.
    /// </summary>
    [ObservableProperty] private string _portalName = "";
    [ObservableProperty] private string _portalUrl = "";

    /// <summary>
    /// Mirrors the telecom.portals setting. The whole list is written back after each add or
    /// remove.
    /// </summary>
    public ObservableCollection<TelecomViewModel.Portal> Portals { get; } = [];
    [ObservableProperty] private ServerStatusDto? _serverStatus;
    [ObservableProperty] private string _serverMessage = "";

    /// <summary>
    /// NewRule uses the first entry of Scopes, RuleKinds and RoundingModes as defaults. EditRule
    /// hands all three lists to MarkupRuleDraft.From.
    /// </summary>
    public IReadOnlyList<Choice> Scopes { get; } =
    [
        new("globale", "Tutti gli articoli"),
        new("categoria", "Categoria (nome)"),
        new("marca", "Marca"),
        new("fornitore", "Fornitore (id)"),
        new("prodotto", "Articolo (id)")
    ];

    public IReadOnlyList<Choice> RuleKinds { get; } =
    [
        new("percentuale", "Ricarico % sul costo"),
        new("fisso", "Ricarico fisso (€)")
    ];

    public IReadOnlyList<Choice> RoundingModes { get; } =
    [
        new("nearest", "Al più vicino"),
        new("up", "Per eccesso"),
        new("down", "Per difetto"),
        new("psychological", "Psicologico (…,90)")
    ];

    /// <summary>
    /// DownloadInitialDatabase overwrites this text while it runs, after success and after failure.
    /// </summary>
    [ObservableProperty] private string _initialDatabaseMessage = "Scarica i dati iniziali dal vostro hosting, dopo aver collegato il server nella scheda Sito web.";

    public SettingsViewModel(AppServices app) : base(app)
    {
        Devices = new DevicesSettingsViewModel(app);
        SiteSync = new SiteSyncViewModel(app);
    }

    public DevicesSettingsViewModel Devices { get; }
    public SiteSyncViewModel SiteSync { get; }

    /// <summary>
    /// IsEditingRule is computed from RuleDraft, so bindings must be told it changed.
    /// </summary>
    partial void OnRuleDraftChanged(MarkupRuleDraft? value) => OnPropertyChanged(nameof(IsEditingRule));

    /// <summary>
    /// TestFiscalLine is computed from ElaTemplate and has no backing field, so it must be raised
    /// here for the preview to refresh.
    /// </summary>
    partial void OnElaTemplateChanged(string value) => OnPropertyChanged(nameof(TestFiscalLine));

    /// <summary>
    /// Shows the profile saved under the printer's name, if any. Otherwise it resets the form to
    /// defaults and drops the ticket, so a previous printer's driver ticket is not saved against
    /// the new one. A null selection leaves the form untouched.
    /// </summary>
    partial void OnLabelPrinterChanged(PrinterInfo? value)
    {
        if (value is null) return;
        if (App.Settings.User.LabelPrinterProfiles.TryGetValue(value.Name, out var saved))
        {
            ShowLabelProfile(saved);
            return;
        }
        _labelTicket = null;
        LabelPaperName = "";
        LabelWidth = "";
        LabelHeight = "";
        LabelLandscape = false;
        LabelLeft = "2";
        LabelRight = "2";
        LabelTop = "1,5";
        LabelBottom = "1,5";
    }

    /// <summary>
    /// Formats millimetres with up to three decimals and no trailing zeros, using the current
    /// culture: 40 shows as 40 and 62.5 as 62.5 or 62,5. Either separator parses back in
    /// LabelProfileFromForm.
    /// </summary>
    private void ShowLabelProfile(LabelPrintProfile p)
    {
        LabelPaperName = p.PaperName ?? "";
        LabelWidth = p.MediaWidthMm.ToString("0.###");
        LabelHeight = p.MediaHeightMm.ToString("0.###");
        LabelLandscape = p.Landscape;
        LabelLeft = p.LeftMm.ToString("0.###");
        LabelRight = p.RightMm.ToString("0.###");
        LabelTop = p.TopMm.ToString("0.###");
        LabelBottom = p.BottomMm.ToString("0.###");
        _labelTicket = p.DriverTicketXml;
    }

    /// <summary>
    /// Converts the text fields into a profile. A blank paper name becomes null. Validate runs
    /// last, so its own range rules apply before the profile is printed or saved.
    /// </summary>
    private LabelPrintProfile LabelProfileFromForm()
    {
        static double Parse(string value)
        {
            // Float style allows no group separators: "1,5" becomes 1.5, but "1.234,5" becomes
            // "1.234.5" and is rejected. An empty field is rejected too.
            if (!double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var mm))
                throw new ValidationException("Dimensione o margine etichetta non valido.");
            return mm;
        }
        var profile = new LabelPrintProfile(
            string.IsNullOrWhiteSpace(LabelPaperName) ? null : LabelPaperName.Trim(),
            Parse(LabelWidth), Parse(LabelHeight), LabelLandscape,
            Parse(LabelLeft), Parse(LabelRight), Parse(LabelTop), Parse(LabelBottom), _labelTicket);
        profile.Validate();
        return profile;
    }

    [RelayCommand]
    private Task ReadLabelDriver() => RunAsync(() =>
    {
        if (LabelPrinter is null) throw new ValidationException("Seleziona la stampante etichette.");
        ShowLabelProfile(PrinterService.ReadLabelProfile(LabelPrinter.Name));
        return Task.CompletedTask;
    }, "Preferenze lette dal driver. Salva per conservarle su questa postazione." ,false);

    /// <summary>
    /// Tied to the admin flag rather than a permission. OnNavigatedTo re-raises it on each visit.
    /// </summary>
    public bool CanInitialDatabase => Session.IsAdmin;

    [RelayCommand]
    private Task DownloadInitialDatabase() => RunAsync(async () =>
    {
        InitialDatabaseMessage = "Verifica accesso, download e caricamento del database in corso…";
        try
        {
            var result = await Api.SendRawAsync<InitialDatabaseResult>(HttpMethod.Post, "api/v1/server/initial-database/download", "{}");
            InitialDatabaseMessage = $"{result.Message} Clienti: {result.Counts.GetValueOrDefault("customers")}; articoli: {result.Counts.GetValueOrDefault("products")}; riparazioni: {result.Counts.GetValueOrDefault("repairs")}; vendite: {result.Counts.GetValueOrDefault("sales")}.";
            App.InvalidateServerSettings();
            await LoadServerAsync();
        }
        catch
        {
            // The exception is rethrown after the message is set, so RunAsync still receives the
            // error.
            InitialDatabaseMessage = "Caricamento non completato: consulta il messaggio di errore. Puoi riprovare; un archivio già popolato non viene sovrascritto.";
            throw;
        }
    });

    public bool CanSettings => Can(Permission.SettingsEdit);
    public bool CanServer => Can(Permission.ServerControl);
    public bool IsEditingRule => RuleDraft is not null;

    /// <summary>
    /// Previews the template with fixed sample values. The {prezzo} and {prezzo_cent} placeholders
    /// do not overlap, so "{quantita}x{prezzo};{prezzo_cent}" becomes "1x19.90;1990".
    /// </summary>
    public string TestFiscalLine =>
        string.IsNullOrWhiteSpace(ElaTemplate)
            ? "Nessun modello: la stampa fiscale resta disabilitata finché non viene collaudato il TXT campione di ELA Execute."
            : ElaTemplate.Replace("{descrizione}", "COVER IPHONE 15")
                .Replace("{quantita}", "1")
                .Replace("{prezzo}", "19.90")
                .Replace("{prezzo_cent}", "1990")
                .Replace("{reparto}", "1")
                .Replace("{sconto}", "0.00");

    /// <summary>
    /// Permission properties are re-raised so bindings re-read them on every visit. The load is
    /// started without awaiting it.
    /// </summary>
    public void OnNavigatedTo()
    {
        OnPropertyChanged(nameof(CanSettings));
        OnPropertyChanged(nameof(CanServer));
        OnPropertyChanged(nameof(CanInitialDatabase));
        _ = LoadAsync();
    }

    /// <summary>
    /// Runs quietly. Server values are JSON text, so quotes are trimmed: a stored "7.5" shows as
    /// 7.5. Missing keys fall back to 5, 180 or empty. Rules load only with PricesEdit, and server
    /// status only with ServerControl.
    /// </summary>
    private async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            var settings = await App.ServerSettingsAsync(true);
            var company = await App.SettingAsync<AppServices.CompanySetting>("company");
            CompanyName = company?.Name ?? ""; CompanyVat = company?.VatNumber ?? ""; CompanyAddress = company?.Address ?? "";
            CompanyZip = company?.Zip ?? ""; CompanyCity = company?.City ?? ""; CompanyPhone = company?.Phone ?? "";
            CompanyEmail = company?.Email ?? ""; CompanyWebsite = company?.Website ?? "";
            OperatorSharePercent = settings.GetValueOrDefault("telecom.operator_share_percent")?.Trim('"') ?? "5";
            SecretsRetentionDays = settings.GetValueOrDefault("repairs.secrets_retention_days")?.Trim('"') ?? "180";
            SimplifiedDefault = settings.GetValueOrDefault("ui.simplified_default") == "true";
            ReferenceDate = settings.GetValueOrDefault("import.reference_date")?.Trim('"') ?? "";
            Replace(Portals, await App.SettingAsync<List<TelecomViewModel.Portal>>("telecom.portals") ?? []);
            Replace(VatCodes, await Api.GetAsync<List<VatCodeDto>>("api/v1/vat-codes?includeInactive=true"));
            if (Can(Permission.PricesEdit)) Replace(Rules, await Api.GetAsync<List<MarkupRuleDto>>("api/v1/pricing/rules?includeInactive=true"));

            Replace(Printers, App.Printing.Printers());
            LabelPrinter = Printers.FirstOrDefault(p => p.Name == App.Settings.User.DefaultLabelPrinter);
            ReceiptPrinter = Printers.FirstOrDefault(p => p.Name == App.Settings.User.DefaultReceiptPrinter);
            DocumentPrinter = Printers.FirstOrDefault(p => p.Name == App.Settings.User.DefaultDocumentPrinter);
            ElaPath = App.Settings.User.Filters.GetValueOrDefault("fiscal.ela_path") ?? "";
            ElaTemplate = App.Settings.User.Filters.GetValueOrDefault("fiscal.ela_template") ?? "";
            ElaPaymentTemplate = App.Settings.User.Filters.GetValueOrDefault("fiscal.payment_template") ?? "";
            ElaPaymentMap = App.Settings.User.Filters.GetValueOrDefault("fiscal.payment_map") ?? "{}";
            ElaDepartmentMap = App.Settings.User.Filters.GetValueOrDefault("fiscal.department_map") ?? "{}";
            if (CanServer) await LoadServerAsync();
        }, quiet: true);
    }

    /// <summary>
    /// A string is serialized on its own, giving a quoted JSON string; other values use the
    /// ApiClient.Json options. The key is escaped because it forms a URL path segment.
    /// </summary>
    private async Task SaveSettingAsync(string key, object value)
    {
        var payload = value is string text ? JsonSerializer.Serialize(text) : JsonSerializer.Serialize(value, ApiClient.Json);
        await Api.SendRawAsync<object>(HttpMethod.Put, $"api/v1/settings/{Uri.EscapeDataString(key)}", payload);
        App.InvalidateServerSettings();
    }

    [RelayCommand]
    private async Task SaveCompany() => await RunAsync(async () =>
    {
        // The company is saved before the numbers are checked, so an invalid percentage still
        // leaves the company data stored.
        await SaveSettingAsync("company", new{Name=CompanyName.Trim(),VatNumber=CompanyVat.Trim(),Vat=CompanyVat.Trim(),Address=CompanyAddress.Trim(),Zip=CompanyZip.Trim(),City=CompanyCity.Trim(),Province="NA",Country="IT",Phone=CompanyPhone.Trim(),Email=CompanyEmail.Trim(),Website=CompanyWebsite.Trim()});
        // The comma is swapped for a dot, so "7,5" parses as 7.5. Any value below 0 or above 100
        // is rejected.
        if (!double.TryParse(OperatorSharePercent.Replace(',', '.'),
            System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var pct) || pct is < 0 or > 100)
            throw new ValidationException("Quota operatore: percentuale fra 0 e 100.");
        // Sent as bare JSON number text rather than a quoted string. LoadAsync's quote trim reads
        // both forms.
        await Api.SendRawAsync<object>(HttpMethod.Put, "api/v1/settings/telecom.operator_share_percent",
            pct.ToString(CultureInfo.InvariantCulture), "application/json");
        // Zero is accepted; negative or non-integer input is rejected.
        if (!int.TryParse(SecretsRetentionDays, out var secretsDays) || secretsDays < 0)
            throw new ValidationException("Conservazione dati di sblocco: numero di giorni.");
        await Api.SendRawAsync<object>(HttpMethod.Put, "api/v1/settings/repairs.secrets_retention_days",
            secretsDays.ToString(), "application/json");
        await Api.SendRawAsync<object>(HttpMethod.Put, "api/v1/settings/ui.simplified_default", SimplifiedDefault ? "true" : "false", "application/json");
        App.InvalidateServerSettings();
    }, "Impostazioni salvate.", false);

    [RelayCommand]
    private async Task SaveVat()
    {
        if (SelectedVat is null) return;
        var v = SelectedVat;
        // The current rate is offered as the prompt's default: 22 shows as 22, and 4.5 as 4.5.
        var input = Dialogs.Prompt("Codice IVA", $"Aliquota % per «{v.Code}»:", v.Rate.ToString("0.##"));
        if (input is null || !double.TryParse(input.Replace(',', '.'),
            System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var rate)) return;
        var description = Dialogs.Prompt("Codice IVA", "Descrizione (per stampe e documenti):", v.Description)
                          ?? v.Description;
        var deptInput = Dialogs.Prompt("Codice IVA", "Reparto cassa fiscale (numero, vuoto se non usato):",
            v.EcrDepartment?.ToString());
        await RunAsync(async () =>
        {
            await Api.PutAsync<VatCodeDto>($"api/v1/vat-codes/{v.Code}",
                v with { Rate = rate, Description = description, EcrDepartment = long.TryParse(deptInput, out var d) ? d : null });
            Replace(VatCodes, await Api.GetAsync<List<VatCodeDto>>("api/v1/vat-codes?includeInactive=true"));
        }, "Codice IVA aggiornato.", false);
    }

    [RelayCommand]
    private async Task NewVat()
    {
        var code = Dialogs.Prompt("Nuovo codice IVA", "Codice (es. 10, 4, NS74):");
        if (string.IsNullOrWhiteSpace(code)) return;
        var rateInput = Dialogs.Prompt("Nuovo codice IVA", "Aliquota %:", "0");
        if (rateInput is null || !double.TryParse(rateInput.Replace(',', '.'),
            System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var rate)) return;
        var description = Dialogs.Prompt("Nuovo codice IVA", "Descrizione:") ?? "";
        await RunAsync(async () =>
        {
            await Api.PutAsync<VatCodeDto>($"api/v1/vat-codes/{Uri.EscapeDataString(code!.Trim().ToUpperInvariant())}",
                new VatCodeDto(code.Trim().ToUpperInvariant(), rate, rate == 0 ? "non_soggetto" : "imponibile", description, null, true));
            Replace(VatCodes, await Api.GetAsync<List<VatCodeDto>>("api/v1/vat-codes?includeInactive=true"));
        }, "Codice IVA creato.", false);
    }

    [RelayCommand]
    private void NewRule() => RuleDraft = new MarkupRuleDraft { Scope = Scopes[0], Kind = RuleKinds[0], RoundingMode = RoundingModes[0] };

    [RelayCommand]
    private void EditRule()
    {
        // Does nothing when no rule is selected.
        if (SelectedRule is not null) RuleDraft = MarkupRuleDraft.From(SelectedRule, Scopes, RuleKinds, RoundingModes);
    }

    [RelayCommand]
    private void CancelRule() => RuleDraft = null;

    [RelayCommand]
    private async Task SaveRule()
    {
        if (RuleDraft is null) return;

        MarkupRuleUpsertRequest request;
        try
        {
            request = RuleDraft.ToRequest();
        }
        catch (ValidationException exception)
        {
            Error = exception.Message;
            Notifier.Error(exception.Message);
            return;
        }

        await RunAsync(async () =>
        {
            if (RuleDraft.Id is null)
                await Api.PostAsync<MarkupRuleDto>("api/v1/pricing/rules", request);
            else
                await Api.PutAsync<MarkupRuleDto>($"api/v1/pricing/rules/{RuleDraft.Id}", request);

            RuleDraft = null;
            Replace(Rules, await Api.GetAsync<List<MarkupRuleDto>>("api/v1/pricing/rules?includeInactive=true"));
        }, "Regola salvata.", false);
    }

    [RelayCommand]
    private async Task Simulate()
    {
        if (!Money.TryParseCents(SimulateCost, out var cost))
        {
            Notifier.Warning("Inserisci un costo da simulare.");
            return;
        }
        await RunAsync(async () =>
        {
            Simulation = await Api.PostAsync<PriceSuggestionDto>("api/v1/pricing/suggest",
                new PriceSuggestRequest(cost, "22", null, null, null, null));
        });
    }

    [RelayCommand]
    private async Task SavePrinters() => await RunAsync(async () =>
    {
        var labelProfile = LabelPrinter is null ? null : LabelProfileFromForm();
        var paymentMap = JsonSerializer.Deserialize<Dictionary<string, int>>(ElaPaymentMap)
                         ?? throw new ValidationException("Mappa pagamenti non valida.");
        var departmentMap = JsonSerializer.Deserialize<Dictionary<string, int>>(ElaDepartmentMap)
                            ?? throw new ValidationException("Mappa reparti non valida.");
        if (paymentMap.Values.Any(x => x <= 0) || departmentMap.Values.Any(x => x <= 0))
            throw new ValidationException("I codici pagamento e reparto devono essere positivi e verificati sulla cassa.");
        await App.Printing.SavePreferenceAsync("etichetta_prodotto", LabelPrinter?.Name);
        if (LabelPrinter is not null && labelProfile is not null)
            await App.Printing.SaveLabelProfileAsync(LabelPrinter.Name, labelProfile);
        await App.Printing.SavePreferenceAsync("ricevuta", ReceiptPrinter?.Name);
        await App.Printing.SavePreferenceAsync("documento_riparazione", DocumentPrinter?.Name);
        App.Settings.User.Filters["fiscal.ela_path"] = ElaPath.Trim();
        App.Settings.User.Filters["fiscal.ela_template"] = ElaTemplate.Trim();
        App.Settings.User.Filters["fiscal.payment_template"] = ElaPaymentTemplate.Trim();
        App.Settings.User.Filters["fiscal.payment_map"] = ElaPaymentMap;
        App.Settings.User.Filters["fiscal.department_map"] = ElaDepartmentMap;
        App.Settings.SaveUser();
    }, "Preferenze di stampa salvate per questa postazione.", false);

    [RelayCommand]
    private void BrowseEla()
    {
        // A save-file dialog is used, so a file that does not exist yet can be chosen. It defaults
        // to scontrino.txt.
        var path = Dialogs.SaveFile("File TXT|*.txt", "scontrino.txt");
        if (path is not null) ElaPath = path;
    }

    [RelayCommand]
    private void TestLabel() => RunAsync(() =>
    {
        if (LabelPrinter is null) throw new ValidationException("Seleziona la stampante etichette.");
        var profile = LabelProfileFromForm();
        PrinterService.PrintLabel(
            area => PrintDocuments.ProductLabel("ETICHETTA DI PROVA BELVINEX",
                1990, Ean13.Make(Ean13.ProductPrefix, 1), "PROVA", profile, area),
            LabelPrinter.Name, "Etichetta di prova", profile, 1);
        return Task.CompletedTask;
    }, "Etichetta inviata alla coda Windows: verifica l’uscita e la lettura del barcode.", false);

    [RelayCommand]
    private async Task AddPortal()
    {
        // The URL is only checked to start with http, ignoring case, so both http and https pass.
        // The portal is added to the list before the save, so it stays listed if the save fails.
        if (string.IsNullOrWhiteSpace(PortalName) || !PortalUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            Notifier.Warning("Indica nome e indirizzo completo (https://…) del portale.");
            return;
        }
        Portals.Add(new TelecomViewModel.Portal(PortalName.Trim(), PortalUrl.Trim(), null));
        PortalName = ""; PortalUrl = "";
        await RunAsync(() => SaveSettingAsync("telecom.portals", Portals.ToList()), "Portali salvati.", false);
    }

    [RelayCommand]
    private async Task RemovePortal(TelecomViewModel.Portal? portal)
    {
        if (portal is null) return;
        // The remaining list is written back whole after the removal.
        Portals.Remove(portal);
        await RunAsync(() => SaveSettingAsync("telecom.portals", Portals.ToList()), "Portali salvati.", false);
    }

    /// <summary>
    /// Only ApiException is caught and shown in ServerMessage; other exceptions reach the caller.
    /// If the status call succeeds but the backup call fails, the new status is kept and the old
    /// backup list stays.
    /// </summary>
    private async Task LoadServerAsync()
    {
        try
        {
            ServerStatus = await Api.GetAsync<ServerStatusDto>("api/v1/diagnostics/status");
            Replace(Backups, await Api.GetAsync<List<BackupInfo>>("api/v1/server/backups"));
        }
        catch (ApiException exception)
        {
            ServerMessage = exception.Message;
        }
    }

    [RelayCommand]
    private Task ReloadServer() => LoadServerAsync();

    [RelayCommand]
    private async Task BackupNow() => await RunAsync(async () =>
    {
        var result = await Api.PostAsync<BackupResult>("api/v1/server/backup");
        // Integer division truncates: 1536000 bytes shows as 1500 KB, and anything under 1024
        // bytes shows as 0 KB.
        ServerMessage = $"Backup creato: {Path.GetFileName(result.File)} ({result.SizeBytes / 1024} KB)";
        await LoadServerAsync();
    }, "Backup completato.", false);

    [RelayCommand]
    private async Task RestartServer()
    {
        // Nothing is sent unless the user confirms.
        if (!Dialogs.Confirm("Riavviare il servizio server? Tutte le postazioni perderanno il collegamento per alcuni secondi e si ricollegheranno da sole.", "Riavvio server"))
            return;
        await RunAsync(async () =>
        {
            var result = await Api.PostAsync<ControlResult>("api/v1/server/restart");
            ServerMessage = $"Riavvio programmato alle {Iso.ToLocalDisplay(result.ScheduledAt, true)} ({result.ActiveSessions} sessioni attive, {result.ConnectedClients} postazioni collegate).";
        }, "Riavvio richiesto.", false);
    }

    [RelayCommand]
    private async Task StopServer()
    {
        if (!Dialogs.Confirm(
            "ARRESTARE il server BELVINEX? Nessuna postazione potrà lavorare finché il servizio non viene riavviato dall'HP. Chiudere il programma su una postazione NON ferma il server: questa è l'unica azione che lo fa.",
            "Arresto server"))
            return;
        // Needs a second, typed confirmation. The input is trimmed and upper-cased, so " arresta "
        // also confirms.
        var confirmation = Dialogs.Prompt("Arresto server", "Scrivi ARRESTA per confermare:");
        if (confirmation?.Trim().ToUpperInvariant() != "ARRESTA") return;
        await RunAsync(async () =>
        {
            var result = await Api.PostAsync<ControlResult>("api/v1/server/shutdown");
            ServerMessage = $"Arresto programmato alle {Iso.ToLocalDisplay(result.ScheduledAt, true)} ({result.ActiveSessions} sessioni attive).";
        }, "Arresto richiesto.", false);
    }

    // The server answers { name, size, createdAt } and { path, size }.
    public sealed record BackupInfo([property: System.Text.Json.Serialization.JsonPropertyName("name")] string File,
        [property: System.Text.Json.Serialization.JsonPropertyName("size")] long SizeBytes, string CreatedAt);
    /// <summary>
    /// Has the same two properties as BackupInfo, but the file comes from the server's path field.
    /// </summary>
    private sealed record BackupResult([property: System.Text.Json.Serialization.JsonPropertyName("path")] string File,
        [property: System.Text.Json.Serialization.JsonPropertyName("size")] long SizeBytes);

    /// <summary>
    /// ScheduledAt is kept as text and formatted for display by Iso.ToLocalDisplay.
    /// </summary>
    private sealed record ControlResult(
        int ActiveSessions, int ConnectedClients, string Action, string ScheduledAt);
}
