/*
 * Loads period statistics from the server for the chosen dates, site and grouping, and spreads the
 * returned StatisticsDto over bindable collections for the view. The constructor seeds the current
 * month and the site choices. LoadAsync checks the dates, builds the query from the filters and
 * assigns Data, and OnDataChanged then refills the collections, builds the histogram bars and
 * writes the period caption. The preset commands set From and To and then reload. The CSV export
 * pages through the sale rows of the loaded snapshot's period and site, not the current filters,
 * and writes them as UTF-8 with a BOM.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

/// <summary>Statistiche del periodo: andamento delle vendite (per sede, operatore, categoria, tipo di riga,
/// pagamento, documento e prodotto), riparazioni (per stato, tecnico, apparecchio) e telefonia
/// (per gestore, operazione, operatore).</summary>
public sealed partial class StatisticsViewModel : ViewModelBase, INavigationAware
{
    public StatisticsViewModel(AppServices app) : base(app)
    {
        To = Iso.BusinessToday;
        From = new DateTime(Iso.BusinessToday.Year, Iso.BusinessToday.Month, 1);

        // The "all sites" entry has an empty code, so Url adds no siteCode. It is offered only to
        // admins or to users with SalesViewAllSites; everyone else gets only concrete site codes.
        SiteChoices = [.. ((Session.IsAdmin || Can(Permission.SalesViewAllSites)) ? new[] { new Choice("", "Tutte le sedi") } : []),
                       .. SiteCodes.All.Select(s => new Choice(s, SiteLabel(s)))];
        // Preselects the session's own site and otherwise falls back to the first entry, which is
        // "all sites" whenever that entry is offered.
        SiteChoice = SiteChoices.FirstOrDefault(c => c.Code == SiteCode) ?? SiteChoices[0];
        Grouping = Groupings[0];
    }

    public IReadOnlyList<Choice> SiteChoices { get; }
    public IReadOnlyList<Choice> Groupings { get; } = [new("", "Automatico"), new("day", "Per giorno"), new("month", "Per mese")];

    // --- filtri ---
    [ObservableProperty] private DateTime? _from;
    [ObservableProperty] private DateTime? _to;
    [ObservableProperty] private Choice _siteChoice = null!;
    [ObservableProperty] private Choice _grouping = null!;
    [ObservableProperty]
    private StatisticsDto? _data;
    [ObservableProperty] private string _periodText = "";
    /// <summary>
    /// Incremented on every load so that only the latest request's response is applied.
    /// </summary>
    private int _loadSequence;

    public bool HasData => Data != null;
    public bool CostsIncluded => Data?.CostsIncluded ?? false;
    public bool CanChooseSite => SiteChoices.Count > 1;
    /// <summary>
    /// The "0.#" format keeps at most one decimal digit and drops a zero one, so 12.0 shows as 12.
    /// </summary>
    public string MarginText => Data?.Totals.MarginCents is { } m
        ? Money.Format(m) + (Data.Totals.MarginPercent is { } p ? $" ({p.ToString("0.#", Money.Italian)} %)" : "")
        : "—";
    public string AverageDaysText => Data?.Repairs.AverageDaysToReady is { } d ? $"{d.ToString("0.#", Money.Italian)} giorni" : "—";

    public ObservableCollection<PeriodBar> Periods { get; } = [];
    public ObservableCollection<StatGroupDto> BySite { get; } = [];
    public ObservableCollection<StatGroupDto> ByOperator { get; } = [];
    public ObservableCollection<StatGroupDto> ByCategory { get; } = [];
    public ObservableCollection<StatGroupDto> ByLineKind { get; } = [];
    public ObservableCollection<StatGroupDto> ByPaymentMethod { get; } = [];
    public ObservableCollection<StatGroupDto> ByDocumentType { get; } = [];
    public ObservableCollection<StatProductDto> TopProducts { get; } = [];
    public ObservableCollection<StatGroupDto> RepairsByStatus { get; } = [];
    public ObservableCollection<StatGroupDto> RepairsByTechnician { get; } = [];
    public ObservableCollection<StatGroupDto> RepairsByDevice { get; } = [];
    public ObservableCollection<StatGroupDto> TelecomByCarrier { get; } = [];
    public ObservableCollection<StatGroupDto> TelecomByOperation { get; } = [];
    public ObservableCollection<StatGroupDto> TelecomByOperator { get; } = [];

    public void OnNavigatedTo()
    {
        // Loads only while nothing is loaded, so returning to the page keeps the previous data and
        // filters.
        if (Data is null) _ = LoadAsync();
    }

    [RelayCommand]
    private Task Load() => LoadAsync();

    public async Task LoadAsync()
    {
        if (From is null || To is null) { Notifier.Warning("Scegli le date del periodo."); return; }
        if (From > To) { Notifier.Warning("La data iniziale è successiva a quella finale."); return; }
        int sequence = ++_loadSequence;
        // Url already opens the query with "?", so grouping is appended with "&". The empty
        // "Automatico" code sends no grouping and leaves the choice to the server.
        var url = Url("api/v1/statistics") + (Grouping.Code.Length > 0 ? "&grouping=" + Grouping.Code : "");
        await RunAsync(async () =>
        {
            var stats = await Api.GetAsync<StatisticsDto>(url);
            // A slower earlier response whose sequence is stale is dropped instead of overwriting
            // newer data.
            if (sequence == _loadSequence) Data = stats;
        });
    }

    /// <summary>Composizione dell'indirizzo relativo: data iniziale e finale e filtro facoltativo per sede.</summary>
    private string Url(string path) =>
        $"{path}?from={From!.Value:yyyy-MM-dd}&to={To!.Value:yyyy-MM-dd}" + (SiteChoice.Code.Length > 0 ? "&siteCode=" + SiteChoice.Code : "");

    [RelayCommand]
    private Task Preset(string? which)
    {
        var today = Iso.BusinessToday;
        (From, To) = which switch
        {
            "oggi" => (today, today),
            "ieri" => (today.AddDays(-1), today.AddDays(-1)),
            "settimana" => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today),   // lun → oggi
            "mese" => (new DateTime(today.Year, today.Month, 1), today),
            "mese-scorso" => (new DateTime(today.Year, today.Month, 1).AddMonths(-1), new DateTime(today.Year, today.Month, 1).AddDays(-1)),
            "anno" => (new DateTime(today.Year, 1, 1), today),
            "anno-scorso" => (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year - 1, 12, 31)),
            _ => (From, To)
        };
        // Invalid or missing dates are rejected inside LoadAsync with a warning.
        return LoadAsync();
    }

    private static string PeriodLabel(string period, string grouping)
    {
        // A seven-character yyyy-MM key under month grouping becomes a short month name with a
        // two-digit year, and a yyyy-MM-dd key becomes dd/MM. Any other key is shown unchanged.
        if (grouping == "month" && period.Length == 7 && DateTime.TryParseExact(period + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var m))
            return m.ToString("MMM yy", Money.Italian);
        return DateTime.TryParseExact(period, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM", Money.Italian) : period;
    }

    /// <summary>Nome leggibile di una sede (i codici sono identificativi stabili).</summary>
    public static string SiteLabel(string? code) => code switch
    {
        "colli-aminei" => "Colli Aminei",
        "rione-alto" => "Rione Alto",
        "piazza-fanzago" => "Piazza Fanzago",
        _ => code!
    };

    /// <summary>Esporta in un file CSV (UTF-8 con BOM) tutte le righe di vendita del periodo caricato.</summary>
    [RelayCommand]
    private async Task ExportCsv()
    {
        if (Data is null) { Notifier.Warning("Carica prima un periodo."); return; }
        // The snapshot is taken before the await, so the CSV header matches the period whose rows
        // are requested even if Data changes meanwhile.
        var snapshot = Data;
        var rows = await LoadRowsAsync();
        if (rows is null) return;
        // The suggested file name carries the loaded period and adds a site suffix only for a
        // single-site report.
        var path = Dialogs.SaveFile("File CSV (*.csv)|*.csv", $"report-{Data.From}-{Data.To}{(Data.SiteCode == null ? "" : "-" + Data.SiteCode)}.csv");
        if (path == null) return;
        await RunAsync(async () =>
        {
            await File.WriteAllTextAsync(path, StatisticsCsv.Build(snapshot, rows), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            Notifier.Success($"Report esportato: {Path.GetFileName(path)} ({rows.Count} documenti).");
        });
    }

    /// <summary>
    /// Pages through the sale rows 5000 at a time, using the count gathered so far as the offset.
    /// The result stays null when nothing is loaded or when the body does not complete.
    /// </summary>
    public async Task<IReadOnlyList<StatSaleRowDto>?> LoadRowsAsync()
    {
        var snapshot = Data;
        if (snapshot is null) return null;
        IReadOnlyList<StatSaleRowDto>? rows = null;
        await RunAsync(async () =>
        {
            var all = new List<StatSaleRowDto>();
            // Uses the snapshot's own From, To and SiteCode, so the rows match the loaded
            // statistics rather than filters edited since then.
            var url = $"api/v1/statistics/sales?from={snapshot.From}&to={snapshot.To}" + (snapshot.SiteCode == null ? "" : "&siteCode=" + snapshot.SiteCode);
            RowsEnvelope page;
            do
            {
                page = await Api.GetAsync<RowsEnvelope>(url + $"&limit=5000&offset={all.Count}");
                all.AddRange(page.Rows);
            } while (page.HasMore && page.Rows.Count > 0);
            rows = all;
        });
        return rows;
    }

    private sealed record RowsEnvelope(IReadOnlyList<StatSaleRowDto> Rows, bool HasMore);

    /// <summary>Una fascetta del piccolo istogramma dell'andamento.</summary>
    public sealed record PeriodBar(StatPeriodDto Period, string Label, double Height) : ITableRowIdentity
    {
        /// <summary>
        /// The period key identifies the row, so bars stay matched across refreshes.
        /// </summary>
        public object TableRowIdentity => Period.Period;
        public string Tooltip => $"{Label}: {Period.Count} documenti · {Money.Format(Period.TotalCents)} (contanti {Money.Format(Period.CashCents)}, carte {Money.Format(Period.CardCents)})";
    }

    partial void OnDataChanged(StatisticsDto? value)
    {
        // These computed properties all read Data, so the view has to be told that each of them
        // changed.
        foreach (var p in new[] { nameof(HasData), nameof(CostsIncluded), "CommissionsIncluded", nameof(MarginText), nameof(AverageDaysText) }) OnPropertyChanged(p);
        // The floor of 1 avoids dividing by zero when every total is zero or negative.
        var max = value?.Periods.Count > 0 ? Math.Max(1, value.Periods.Max(p => p.TotalCents)) : 1;
        // Bars scale to a height of 120 with a minimum of 2, so empty periods stay visible. With a
        // maximum of 50000 cents, a period of 12500 gets 30 and a period of 0 gets 2.
        Replace(Periods, (value?.Periods ?? []).Select(p => new PeriodBar(p, PeriodLabel(p.Period, value!.Grouping), Math.Max(2, 120.0 * p.TotalCents / max))));
        Replace(BySite, value?.BySite ?? []);
        Replace(ByOperator, value?.ByOperator ?? []);
        Replace(ByCategory, value?.ByCategory ?? []);
        Replace(ByLineKind, value?.ByLineKind ?? []);
        Replace(ByPaymentMethod, value?.ByPaymentMethod ?? []);
        Replace(ByDocumentType, value?.ByDocumentType ?? []);
        Replace(TopProducts, value?.TopProducts ?? []);
        Replace(RepairsByStatus, value?.Repairs.ByStatus ?? []);
        Replace(RepairsByTechnician, value?.Repairs.ByTechnician ?? []);
        Replace(RepairsByDevice, value?.Repairs.ByDeviceType ?? []);
        Replace(TelecomByCarrier, value?.Telecom.ByCarrier ?? []);
        Replace(TelecomByOperation, value?.Telecom.ByOperation ?? []);
        Replace(TelecomByOperator, value?.Telecom.ByOperator ?? []);

        // Any grouping other than "month" is captioned as daily.
        PeriodText = value is null ? "" : $"{Iso.BusinessDateDisplay(value.From)} – {Iso.BusinessDateDisplay(value.To)} · {(value.SiteCode == null ? "tutte le sedi" : SiteLabel(value.SiteCode))} · {(value.Grouping == "month" ? "per mese" : "per giorno")}";
    }
}
