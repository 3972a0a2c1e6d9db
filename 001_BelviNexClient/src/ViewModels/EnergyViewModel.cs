/*
 * Drives the energy case screen: it loads a list of cases filtered by status and text, edits one
 * case at a time through a draft, searches for a customer to link to that draft, and uploads or
 * opens attachments. LoadAsync is the single refresh path, used by Search, by navigation, by
 * change events and after each save or upload. While Draft is not null the screen counts as
 * editing, and the registered busy check reports the unsaved case. Save turns the draft into a
 * request, creates or updates the case, then reloads and reselects it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

/// <summary>
/// Pratiche Energia: elenco filtrabile per stato/testo, creazione e modifica,
/// ricerca del cliente e allegati collegati alla pratica.
/// </summary>
public sealed partial class EnergyViewModel : ViewModelBase, INavigationAware, IChangeAware
{
    public ObservableCollection<EnergyCaseDto> Cases { get; } = new();

    public ObservableCollection<CustomerDto> CustomerResults { get; } = new();

    public IReadOnlyList<Choice> Kinds { get; } = Choice.From(EnergyKinds.All);

    public IReadOnlyList<Choice> Statuses { get; } = Choice.From(EnergyCaseStatus.All);

    /// <summary>
    /// The leading choice has an empty code and means no filter, so LoadAsync leaves out the status
    /// parameter for it.
    /// </summary>
    public IReadOnlyList<Choice> StatusFilters { get; } = new[] { new Choice("", "Tutti gli stati") }
        .Concat(Choice.From(EnergyCaseStatus.All)).ToList();

    [ObservableProperty]
    public partial string Query { get; set; } = "";

    [ObservableProperty]
    public partial Choice StatusFilter { get; set; }

    [ObservableProperty]
    public partial EnergyCaseDto? Selected { get; set; }

    [ObservableProperty]
    public partial EnergyCaseDraft? Draft { get; set; }

    [ObservableProperty]
    public partial string CustomerQuery { get; set; } = "";

    public EnergyViewModel(AppServices app) : base(app)
    {
        // LoadAsync reads StatusFilter.Code, so the filter has to be set before any load can run.
        StatusFilter = StatusFilters[0];
        // The check returns a message only while a draft is open, and null otherwise.
        app.Updates.RegisterBusyCheck("energia",
            () => Draft is null ? null : "pratica energia non salvata");
    }

    public bool HasSelection => Selected is not null;

    public bool IsEditing => Draft is not null;

    public bool CanEdit => Can(Permission.EnergyEdit);

    partial void OnSelectedChanged(EnergyCaseDto? value) => OnPropertyChanged(nameof(HasSelection));

    partial void OnDraftChanged(EnergyCaseDraft? value) => OnPropertyChanged(nameof(IsEditing));

    public void OnNavigatedTo()
    {
        OnPropertyChanged(nameof(CanEdit));
        // The list loads only when it is empty; later refreshes come from Search or OnChange.
        if (Cases.Count == 0) _ = LoadAsync();
    }

    public void OnChange(ChangeEventDto change)
    {
        if (change.Entity == "energy_case") _ = LoadAsync();
    }

    [RelayCommand]
    private Task Search() => LoadAsync();

    private async Task LoadAsync() => await RunAsync(async () =>
    {
        // With a status code and Query " rossi " this gives "status=<code>&q=rossi". With no text
        // the trailing "&" is trimmed below, and with neither part the bare "?" is trimmed.
        var query = (string.IsNullOrEmpty(StatusFilter.Code) ? "" : $"status={StatusFilter.Code}&")
                  + (string.IsNullOrWhiteSpace(Query) ? "" : $"q={Uri.EscapeDataString(Query.Trim())}");
        // Cases is refilled with new objects, so the selection is restored by Id; if that case is
        // gone, Selected becomes null.
        var selectedId = Selected?.Id;
        Replace(Cases,
            await Api.GetAsync<List<EnergyCaseDto>>($"api/v1/energy/cases?{query}".TrimEnd('?', '&')));
        if (selectedId.HasValue)
            Selected = Cases.FirstOrDefault(c => c.Id == selectedId);
    }, null, true);

    [RelayCommand]
    private void New()
    {
        if (!CanEdit) return;
        Draft = new EnergyCaseDraft { Kind = Kinds[0], Status = Statuses[0] };
    }

    [RelayCommand]
    private void Edit()
    {
        if (Selected is null || !CanEdit) return;
        Draft = EnergyCaseDraft.From(Selected, Kinds, Statuses);
    }

    [RelayCommand]
    private void CancelEdit() => Draft = null;

    [RelayCommand]
    private async Task SearchCustomers()
    {
        var q = CustomerQuery.Trim();
        // Fewer than two characters clears the results without calling the API.
        if (q.Length < 2)
        {
            CustomerResults.Clear();
            return;
        }

        await RunAsync(async () =>
        {
            var page = await Api.GetAsync<Page<CustomerDto>>(
                $"api/v1/customers?q={Uri.EscapeDataString(q)}&pageSize=20");
            Replace(CustomerResults, page.Items);
        }, null, true);
    }

    [RelayCommand]
    private void PickCustomer(CustomerDto customer)
    {
        if (Draft is null) return;
        Draft.Customer = customer;
        CustomerResults.Clear();
        CustomerQuery = "";
    }

    [RelayCommand]
    private async Task Save()
    {
        if (Draft is null) return;
        EnergyCaseUpsertRequest request;
        try
        {
            // A ValidationException from the draft is shown as an error, and nothing is sent.
            request = Draft.ToRequest(SiteCode);
        }
        catch (ValidationException ex)
        {
            Error = ex.Message;
            Notifier.Error(ex.Message);
            return;
        }

        await RunAsync(async () =>
        {
            // A draft without an Id is a new case and is POSTed; otherwise it is PUT to its own
            // Id.
            var saved = Draft.Id is null
                ? await Api.PostAsync<EnergyCaseDto>("api/v1/energy/cases", request)
                : await Api.PutAsync<EnergyCaseDto>($"api/v1/energy/cases/{Draft.Id}", request);
            // The draft is cleared before the reload, so the busy check stops reporting it.
            Draft = null;
            await LoadAsync();
            // If the reload does not contain the saved case, for example because the filter hides
            // it, the returned DTO is selected instead.
            Selected = Cases.FirstOrDefault(c => c.Id == saved.Id) ?? saved;
        }, "Pratica salvata.", false);
    }

    /// <summary>Allega la bolletta (PDF/JPEG/PNG) alla pratica selezionata: solo allegato, nessun'altra modifica.</summary>
    [RelayCommand]
    private async Task AttachBill()
    {
        if (Selected is null) return;
        var file = Dialogs.OpenFile(
            "Bollette (PDF, immagini)|*.pdf;*.jpg;*.jpeg;*.png|Tutti i file|*.*", "Allega bolletta");
        if (file is null) return;
        await RunAsync(async () =>
        {
            await using var stream = File.OpenRead(file);
            // The content type follows the lowercased extension, so "BILL.PDF" is sent as
            // application/pdf and any unknown extension as application/octet-stream.
            var ext = Path.GetExtension(file).ToLowerInvariant();
            await Api.UploadAsync("energy_case", Selected.Id, Path.GetFileName(file), stream,
                ext switch
                {
                    ".pdf" => "application/pdf",
                    ".png" => "image/png",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    _ => "application/octet-stream"
                });
            // The reload brings the new attachment into the selected case's data.
            await LoadAsync();
        }, "Bolletta allegata.", false);
    }

    /// <summary>Scarica l'allegato e lo apre con il visualizzatore predefinito del sistema.</summary>
    [RelayCommand]
    private async Task OpenAttachment(AttachmentDto? attachment)
    {
        if (attachment is null) return;
        await RunAsync(async () =>
        {
            var bytes = await Api.DownloadAsync($"api/v1/attachments/{attachment.Id}");
            // Each attachment gets its own temp folder named by its Id, so files with the same
            // name do not overwrite each other.
            var dir = Path.Combine(Path.GetTempPath(), "BelviNex", attachment.Id.ToString());
            Directory.CreateDirectory(dir);
            var name = Path.GetFileName(attachment.FileName);
            var path = Path.GetFullPath(Path.Combine(dir, name));
            // The check requires the resolved file to sit directly in that folder. For a name of
            // ".." the path resolves to the BelviNex folder itself, its parent is the temp path,
            // and the mismatch throws.
            if (string.IsNullOrEmpty(name)
                || !string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Nome file dell'allegato non valido.");
            await File.WriteAllBytesAsync(path, bytes);
            // UseShellExecute opens the file with the application the system associates with it.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }, null, false);
    }
}
