/*
 * Drives a screen for a business device catalog. It loads the active catalog, or an import the
 * user picks, from the API and fills the device list. Choosing a device then cascades to payment,
 * then package, then plan rows. Reload, LoadDocument and Upload share the _loadSequence counter,
 * so a slower older response cannot overwrite newer data. Admins also get the import list, can
 * upload a PDF of at most 16 MB, and can activate a document once it is reviewed, noted and
 * confirmed.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Client.ViewModels;

public sealed partial class VodafoneBusinessViewModel(AppServices app) : ViewModelBase(app), INavigationAware
{
    [ObservableProperty] private BusinessDocument? _document;
    [ObservableProperty] private BusinessDocument? _selectedImport;
    [ObservableProperty] private BusinessDevice? _device;
    [ObservableProperty] private string? _payment;
    [ObservableProperty] private string? _package;
    [ObservableProperty] private bool _reviewed;
    [ObservableProperty] private bool _acknowledgeDatedDocument;
    /// <summary>
    /// Each load increments this counter and keeps its own copy; a response is applied only if the
    /// copy still equals the counter when it returns.
    /// </summary>
    private int _loadSequence;
    public ObservableCollection<BusinessDevice> Devices { get; } = [];
    public ObservableCollection<string> Payments { get; } = [];
    public ObservableCollection<string> Packages { get; } = [];
    public ObservableCollection<BusinessPlanRow> Plans { get; } = [];
    public ObservableCollection<BusinessDocument> Imports { get; } = [];
    [ObservableProperty] private string _warnings = "";
    [ObservableProperty] private string _parseErrors = "";
    [ObservableProperty] private string _reviewNote = "";
    public bool IsAdmin => Session.IsAdmin;
    public string DocumentText => Document is null
        ? "Nessun catalogo attivo. L'amministratore può importare un PDF TIT."
        : $"{Document.FileName} · validità dal {Document.SourceDate ?? "non riconosciuta"} · {Document.Status} · {Devices.Count} voci";
    public string DeviceNotes => Device is null ? ""
        : $"Pagina {Device.Page} · Colori: {string.Join(", ", Device.Colors)}\nKasko: {Device.Kasko ?? "non specificata"}\nDisponibilità e quantità: non confermate.\n{string.Join("\n", Device.Warnings)}";
    /// <summary>
    /// Devices is a collection, so changes to its count raise no notification here; Apply and
    /// OnDocumentChanged re-raise CanActivate explicitly. A single parse error line or an already
    /// "active" status blocks activation.
    /// </summary>
    public bool CanActivate => IsAdmin && Document is not null && Document.Status != "active" && ParseErrors.Length == 0 && Devices.Count > 0;

    partial void OnDocumentChanged(BusinessDocument? value)
    { OnPropertyChanged(nameof(DocumentText)); OnPropertyChanged(nameof(CanActivate)); }
    /// <summary>
    /// Selecting an import starts a load without awaiting it; clearing the selection loads nothing.
    /// </summary>
    partial void OnSelectedImportChanged(BusinessDocument? value) { if (value is not null) _ = LoadDocument(value.Id); }
    partial void OnDeviceChanged(BusinessDevice? value)
    {
        // Payments are the deduplicated, sorted union over all the device's plans; a null device
        // gives an empty list.
        Replace(Payments, value?.Plans.SelectMany(p => p.Payments).Distinct().Order().ToArray() ?? []);
        Payment = Payments.FirstOrDefault();
        // The generated setter raises OnPaymentChanged only when the value differs, so this
        // explicit call refreshes packages even when the new device's first payment equals the
        // previous one.
        RefreshPackages();
        OnPropertyChanged(nameof(DeviceNotes));
    }
    partial void OnPaymentChanged(string? value) => RefreshPackages();
    partial void OnPackageChanged(string? value) => RefreshPlans();
    partial void OnParseErrorsChanged(string value) => OnPropertyChanged(nameof(CanActivate));

    private void RefreshPackages()
    {
        // Only plans that offer the chosen payment contribute packages; with no payment the list
        // is empty. The explicit RefreshPlans below covers an unchanged Package, as with Payment
        // above.
        Replace(Packages, Device?.Plans.Where(p => Payment is not null && p.Payments.Contains(Payment)).SelectMany(p => p.Packages).Distinct().Order().ToArray() ?? []);
        Package = Packages.FirstOrDefault();
        RefreshPlans();
    }
    /// <summary>
    /// A plan row appears only when the plan offers both the selected payment and the selected
    /// package.
    /// </summary>
    private void RefreshPlans() => Replace(Plans, Device?.Plans.Where(p => Payment is not null && Package is not null && p.Payments.Contains(Payment) && p.Packages.Contains(Package)).Select(p => new BusinessPlanRow(p)) ?? []);
    /// <summary>
    /// IsAdmin is computed from the session and has no notification of its own, so it is re-raised
    /// on every visit; Reload is not awaited.
    /// </summary>
    public void OnNavigatedTo() { OnPropertyChanged(nameof(IsAdmin)); _ = Reload(); }

    [RelayCommand]
    private async Task Reload()
    {
        var sequence = ++_loadSequence;
        await RunAsync(async () =>
        {
            var catalog = await Api.GetAsync<BusinessCatalog>("api/v1/vodafone-business/catalog");
            // Stale responses are dropped here, but the imports fetch below is not re-checked.
            if (sequence != _loadSequence) return;
            Apply(catalog);
            if (IsAdmin) Replace(Imports, await Api.GetAsync<List<BusinessDocument>>("api/v1/vodafone-business/imports"));
        });
    }
    private async Task LoadDocument(long id)
    {
        var sequence = ++_loadSequence;
        await RunAsync(async () =>
        {
            var catalog = await Api.GetAsync<BusinessCatalog>($"api/v1/vodafone-business/imports/{id}");
            if (sequence == _loadSequence) Apply(catalog);
        });
    }
    private void Apply(BusinessCatalog catalog)
    {
        Replace(Devices, catalog.Parsed?.Products ?? []);
        Document = catalog.Document;
        Device = Devices.FirstOrDefault();
        Warnings = string.Join("\n", catalog.Parsed?.Warnings ?? []);
        // Example: if business today is the 10th, the cutoff is the 7th; a source date of the 6th
        // gets the warning, the 7th does not. A missing or unparseable date adds no warning.
        if (DateOnly.TryParse(Document?.SourceDate, out var date) && date < DateOnly.FromDateTime(Iso.BusinessToday).AddDays(-3))
            Warnings = "DOCUMENTO DATATO: confermare le condizioni con il referente prima della proposta.\n" + Warnings;
        ParseErrors = string.Join("\n", catalog.Parsed?.Errors ?? []);
        ReviewNote = Document?.ReviewNote ?? "";
        // Both flags reset on every catalog applied, so a confirmation given for one document
        // never carries over to another.
        Reviewed = false;
        AcknowledgeDatedDocument = false;
        OnPropertyChanged(nameof(DocumentText)); OnPropertyChanged(nameof(CanActivate));
    }
    [RelayCommand]
    private async Task Upload()
    {
        if (!IsAdmin) return;
        var path = Dialogs.OpenFile("PDF (*.pdf)|*.pdf", "Importa listino Vodafone Business TIT");
        if (path is null) return;
        await RunAsync(async () =>
        {
            // The limit is 16,777,216 bytes, checked before the whole file is read into memory and
            // Base64-encoded.
            if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new ValidationException("Massimo 16 MB.");
            var response = await Api.PostAsync<BusinessCatalog>("api/v1/vodafone-business/upload", new BusinessUploadRequest(Path.GetFileName(path), Convert.ToBase64String(await File.ReadAllBytesAsync(path))));
            // Incrementing first discards any load still in flight, so the uploaded catalog is not
            // replaced by an older response.
            ++_loadSequence; Apply(response);
            Replace(Imports, await Api.GetAsync<List<BusinessDocument>>("api/v1/vodafone-business/imports"));
        }, success: "PDF acquisito: verifica i dati prima di attivare il catalogo.");
    }
    [RelayCommand]
    private async Task Activate()
    {
        if (!CanActivate || Document is null) return;
        var id = Document.Id;
        // Id and revision are captured before the confirmation dialog, and the revision is sent
        // with the activation request.
        var revision = Document.Revision;
        // This guard runs before the dialog, so an unreviewed document never reaches the
        // confirmation prompt.
        if (!Reviewed || string.IsNullOrWhiteSpace(ReviewNote)) { Error = "Conferma la verifica e inserisci una nota."; return; }
        if (!Dialogs.Confirm("Rendere questo documento il catalogo Business consultabile dagli operatori? Il precedente resterà nello storico.", "Attiva catalogo Business")) return;
        await RunAsync(async () =>
        {
            var response = await Api.PostAsync<BusinessCatalog>($"api/v1/vodafone-business/imports/{id}/activate", new BusinessActivationRequest(Reviewed, AcknowledgeDatedDocument, revision, ReviewNote));
            Apply(response); Replace(Imports, await Api.GetAsync<List<BusinessDocument>>("api/v1/vodafone-business/imports"));
        }, success: "Catalogo attivato.");
    }
    [RelayCommand]
    private async Task SavePdf()
    {
        if (Document is null) return;
        var id = Document.Id; var path = Dialogs.SaveFile("PDF (*.pdf)|*.pdf", Document.FileName);
        if (path is null) return;
        // The stored document is downloaded as bytes and written to the chosen path.
        await RunAsync(async () => await File.WriteAllBytesAsync(path, await Api.DownloadAsync($"api/v1/vodafone-business/imports/{id}/document")), success: "Originale PDF salvato.");
    }
}

/// <summary>Riga della tabella piani: il piano del dispositivo scelto (importi in centesimi).</summary>
public sealed record BusinessPlanRow(BusinessPlan Plan);
