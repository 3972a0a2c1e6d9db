/*
 * View model for an import screen where the user picks either a folder path on the server or a
 * local XML file, requests a preview, then runs the import into a chosen site with a reference
 * date. Preview and run both reach the server through Send, which chooses how to deliver the
 * source. A non-blank DumpDirectory wins and goes only as a query parameter; otherwise the XML
 * text is posted as the body. The browse commands clear the other source, so picking one discards
 * the other. Run needs a loaded Preview, and it reloads the run history once the import finishes.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.ViewModels;

public sealed partial class ImportViewModel : ViewModelBase, INavigationAware
{
    public ObservableCollection<ImportRunDto> Runs { get; } = new();
    public ObservableCollection<SiteDto> Sites { get; } = new();
    public ObservableCollection<string> PreviewLines { get; } = new();

    [ObservableProperty] private string _dumpDirectory = "";
    [ObservableProperty] private string _xmlFile = "";
    [ObservableProperty] private SiteDto? _site;
    [ObservableProperty] private string _referenceDate = Core.Logic.Iso.BusinessToday.ToString("yyyy-MM-dd");
    [ObservableProperty] private bool _overwriteStock;
    [ObservableProperty] private ImportPreviewDto? _preview;
    [ObservableProperty] private string _report = "";
    [ObservableProperty] private ImportRunDto? _selectedRun;

    public ImportViewModel(AppServices app) : base(app)
    {
        // CanRun is computed and raises no change event of its own, so it is re-announced whenever
        // IsBusy changes.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy))
            {
                OnPropertyChanged(nameof(CanRun));
            }
        };
        // The check returns a message while busy and null when idle.
        app.Updates.RegisterBusyCheck("importazione", () => IsBusy ? "importazione Danea in corso" : null);
    }

    public bool CanRun => Preview != null && !IsBusy;

    public void OnNavigatedTo()
    {
        // Sites load only while the list is empty, so a failed load is retried on the next visit;
        // runs reload on every visit.
        if (Sites.Count == 0)
        {
            _ = InitAsync();
        }
        _ = LoadRunsAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            // Only active sites are kept. Site defaults to the primary one, then to the first, or
            // null if none. An ApiException leaves the list as it stands.
            Replace(Sites, (await Api.GetAsync<List<SiteDto>>("api/v1/sites")).Where(s => s.Active));
            Site = Sites.FirstOrDefault(s => s.IsPrimary) ?? Sites.FirstOrDefault();
        }
        catch (ApiException)
        {
        }
    }

    private async Task LoadRunsAsync()
    {
        await RunAsync(async () =>
        {
            Replace(Runs, await Api.GetAsync<List<ImportRunDto>>("api/v1/import/danea/runs"));
        }, quiet: true);
    }

    [RelayCommand]
    private void BrowseDump()
    {
        var d = Dialogs.OpenFolder("Cartella del dump Danea (contiene schema.json e TArticoli.jsonl) — percorso visto dal SERVER");
        if (d != null)
        {
            DumpDirectory = d;
            XmlFile = "";
        }
    }

    [RelayCommand]
    private void BrowseXml()
    {
        var f = Dialogs.OpenFile("Esportazione Easyfatt XML|*.xml;*.DefXml|Tutti i file|*.*",
            "File XML Danea Easyfatt");
        if (f != null)
        {
            XmlFile = f;
            DumpDirectory = "";
        }
    }

    [RelayCommand]
    private async Task DoPreview()
    {
        // Preview is cleared before the request, so a failed preview leaves CanRun false and
        // blocks Run.
        Preview = null;
        PreviewLines.Clear();
        Report = "";
        await RunAsync(async () =>
        {
            Preview = await Send<ImportPreviewDto>("api/v1/import/danea/preview");
            // Units are listed in key order. For example, a unit with 10 in the file and 3 already
            // imported gives a line with "10 nel file (3 già importati)", and the suffix is
            // dropped when the already-imported count is 0.
            foreach (var (unit, n) in Preview.SourceCounts.OrderBy(k => k.Key))
            {
                var already = Preview.AlreadyImported.TryGetValue(unit, out var x) ? x : 0;
                PreviewLines.Add($"{unit}: {n} nel file" + (already > 0 ? $" ({already} già importati)" : ""));
            }
            foreach (var w in Preview.Warnings)
            {
                PreviewLines.Add("⚠ " + w);
            }
            if (Preview.DetectedFormat != null)
            {
                // This is inserted at index 0 after the loops, so the format line always comes
                // first.
                PreviewLines.Insert(0, "Formato: " + Preview.DetectedFormat + " · file " + Preview.FileName);
            }
        });
    }

    [RelayCommand]
    private async Task Run()
    {
        if (Preview == null || Site == null)
        {
            return;
        }
        if (!Dialogs.Confirm(
                $"Importare in {Site.Name} con data di riferimento {ReferenceDate}? "
                + "L'operazione è idempotente (i record già importati non vengono duplicati). "
                + "I prezzi locali restano conservati. "
                + $"Le giacenze esistenti {(OverwriteStock ? "VERRANNO sovrascritte" : "non verranno sovrascritte")}. "
                + "Gli articoli nuovi senza prezzo positivo saranno disattivati.",
                "Importazione Danea"))
        {
            return;
        }
        await RunAsync(async () =>
        {
            // The query already begins with "?", so Send joins dumpDirectory with "&". The bool is
            // lowered to "true" or "false".
            var query = $"?siteCode={Site.Code}&referenceDate={ReferenceDate}"
                        + $"&overwriteStock={OverwriteStock.ToString().ToLowerInvariant()}";
            var summary = await Send<System.Text.Json.JsonElement>("api/v1/import/danea/run", query);
            Report = Pretty(summary.GetRawText());
            await LoadRunsAsync();
        }, "Importazione completata: controlla il rapporto di riconciliazione.");
    }

    private async Task<T?> Send<T>(string path, string? query = null)
    {
        // With path ".../preview" and no query, the request becomes
        // ".../preview?dumpDirectory=<escaped path>" with an empty text/plain body.
        if (!string.IsNullOrWhiteSpace(DumpDirectory))
        {
            // Percorso sul server.
            var p = path + (query == null ? "?" : query + "&") + "dumpDirectory=" + Uri.EscapeDataString(DumpDirectory.Trim());
            return await Api.SendRawAsync<T>(HttpMethod.Post, p, "", "text/plain");
        }
        if (string.IsNullOrWhiteSpace(XmlFile))
        {
            throw new ApiException("Indica la cartella del dump (sul server) oppure un file XML Easyfatt.");
        }
        // The whole file is read into memory and sent as the body. Only its bare name goes in the
        // X-File-Name header.
        var xml = await File.ReadAllTextAsync(XmlFile);
        return await Api.SendRawAsync<T>(HttpMethod.Post, path + query, xml, "application/xml",
            new Dictionary<string, string> { ["X-File-Name"] = Path.GetFileName(XmlFile) });
    }

    private static string Pretty(string json)
    {
        try
        {
            // The JSON is re-indented with relaxed escaping, so accented characters stay readable.
            // Text that fails to parse is returned unchanged.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return System.Text.Json.JsonSerializer.Serialize(doc.RootElement, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }
        catch (System.Text.Json.JsonException)
        {
            return json;
        }
    }

    partial void OnPreviewChanged(ImportPreviewDto? value) => OnPropertyChanged(nameof(CanRun));

    partial void OnSelectedRunChanged(ImportRunDto? value)
    {
        // Selecting a run replaces Report with that run's stored summary, and a null run or empty
        // summary clears it.
        Report = string.IsNullOrEmpty(value?.SummaryJson) ? "" : Pretty(value!.SummaryJson!);
    }
}
