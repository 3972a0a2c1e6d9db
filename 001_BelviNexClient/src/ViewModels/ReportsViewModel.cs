/*
 * Builds the sales report screen: the filter properties are turned into a query string that both
 * loading and exporting send to the reports endpoint. On navigation it fills the site and operator
 * lists and then loads the report; Reload repeats only the report load. Each load replaces the
 * report and its row collection. Print lays out a document from the rows already loaded, without
 * calling the server.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Core.Contracts;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

public sealed partial class ReportsViewModel : ViewModelBase, INavigationAware
{
    [ObservableProperty] private string _from;
    [ObservableProperty] private string _to;
    [ObservableProperty] private Choice _group;
    [ObservableProperty] private SiteDto? _site;
    [ObservableProperty] private OperatorDto? _operator;
    [ObservableProperty] private string _carrier = "";
    [ObservableProperty] private bool _includeInternal;
    [ObservableProperty] private ReportDto? _report;

    public ReportsViewModel(AppServices app) : base(app)
    {
        // Default range runs from one month before the business date to the business date, as
        // yyyy-MM-dd text.
        _from = Iso.BusinessToday.AddMonths(-1).ToString("yyyy-MM-dd");
        _to = Iso.BusinessToday.ToString("yyyy-MM-dd");
        _group = new("giorno", "Giorno");
    }

    public ObservableCollection<SiteDto> Sites { get; } = [];
    public ObservableCollection<OperatorDto> Operators { get; } = [];
    public ObservableCollection<ReportRow> Rows { get; } = [];
    public IReadOnlyList<Choice> Groups { get; } =
    [
        new("giorno", "Giorno"),
        new("mese", "Mese"),
        new("sede", "Sede"),
        new("operatore", "Operatore"),
        new("articolo", "Articolo"),
        new("gestore", "Gestore")
    ];
    public bool CanAll => Can(Permission.SalesViewAllSites);
    public bool CanSca => Can(Permission.SalesInternalSca);
    /// <summary>
    /// A null ChangePercent reads as "non disponibile" rather than a number.
    /// </summary>
    public string Summary => Report is null ? "" : $"Lordo netto resi {Money.Format(Report.Total.GrossCents)} · Imponibile {Money.Format(Report.Total.NetCents)} · Documenti {Report.Total.Documents} · Variazione periodo precedente {(Report.ChangePercent is null ? "non disponibile" : Report.ChangePercent + "%")}";

    /// <summary>
    /// Summary is computed from Report, so bindings need this notice to refresh it.
    /// </summary>
    partial void OnReportChanged(ReportDto? value) => OnPropertyChanged(nameof(Summary));

    /// <summary>
    /// Optional filters are appended only when set: a blank carrier is left out, and " X " becomes
    /// "&amp;carrier=X". The site code and operator id are not escaped. The internal flag is always
    /// sent as lowercase true or false.
    /// </summary>
    private string Query => $"from={Uri.EscapeDataString(From)}&to={Uri.EscapeDataString(To)}&groupBy={Group.Code}" + (Site is null ? "" : $"&siteCode={Site.Code}") + (Operator is null ? "" : $"&operatorId={Operator.Id}") + (string.IsNullOrWhiteSpace(Carrier) ? "" : $"&carrier={Uri.EscapeDataString(Carrier.Trim())}") + $"&includeInternal={IncludeInternal.ToString().ToLowerInvariant()}";

    /// <summary>
    /// Sites and operators are fetched one after another, and the report is loaded last.
    /// </summary>
    public void OnNavigatedTo() => RunAsync(async () => { Replace(Sites, await Api.GetAsync<List<SiteDto>>("api/v1/sites")); Replace(Operators, await Api.GetAsync<List<OperatorDto>>("api/v1/operators")); await Load(); });
    [RelayCommand] private Task Reload() => RunAsync(Load);
    private async Task Load()
    {
        Report = await Api.GetAsync<ReportDto>("api/v1/reports/sales?" + Query);
        // Report is assigned before the rows are replaced, so Summary and Rows come from the same
        // response.
        Replace(Rows, Report.Rows);
    }
    [RelayCommand] private void AllSites() { Site = null; Operator = null; }
    [RelayCommand] private async Task Export(string format)
    {
        // Only "xlsx" selects the Excel filter; any other format gets the CSV filter, and the
        // format is used as the file extension.
        var path = Dialogs.SaveFile(format == "xlsx" ? "Excel|*.xlsx" : "CSV|*.csv", "ELRAVIA-report." + format);
        if (path is null) return;
        await RunAsync(async () =>
        {
            var bytes = await Api.DownloadAsync("api/v1/reports/sales/export?" + Query + "&format=" + format);
            await File.WriteAllBytesAsync(path, bytes);
        }, "Report esportato.");
    }
    [RelayCommand] private void Print()
    {
        if (Report is null) return;
        // The very large ColumnWidth keeps the text in a single column across the page.
        var doc = new FlowDocument { PagePadding = new Thickness(35), ColumnWidth = 10000, FontSize = 11 };
        doc.Blocks.Add(new Paragraph(new Run("BELVINEX · Report " + From + " / " + To)) { FontSize = 20, FontWeight = FontWeights.Bold });
        doc.Blocks.Add(new Paragraph(new Run(Summary)));
        foreach (var r in Rows) doc.Blocks.Add(new Paragraph(new Run($"{r.Label} · {r.Documents} documenti · {Money.Format(r.GrossCents)} · margine {(r.MarginCents is null ? "non disponibile" : Money.Format(r.MarginCents.Value))}")));
        doc.Blocks.Add(new Paragraph(new Run(Report.Note!)));
        var dialog = new PrintDialog();
        // Nothing is sent to the printer unless the dialog is confirmed.
        if (dialog.ShowDialog() == true) dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Report BELVINEX");
    }
}
