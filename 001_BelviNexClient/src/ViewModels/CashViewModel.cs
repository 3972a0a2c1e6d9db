/*
 * Drives the cash-closing screen for one site and business day. It loads the summary, the
 * per-operator and per-method breakdowns and the closure history from the API, shows counted minus
 * expected cash, and posts the closure. Loads are started by navigation, by change events for
 * sales or closures, and by changes of date or site, and each one also refreshes the embedded
 * fiscal view model. Closing works from a snapshot of the summary taken before the confirmation
 * dialog.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Client.ViewModels;

public sealed partial class CashViewModel : ViewModelBase, INavigationAware, IChangeAware
{
    [ObservableProperty] private DateTime _date;
    [ObservableProperty] private SiteDto? _site;
    [ObservableProperty] private CashSummaryDto? _summary;
    /// <summary>
    /// Null when there is no summary or the counted text does not parse. For example, counted
    /// 150.00 against an expected 145.50 gives 450.
    /// </summary>
    [ObservableProperty] private long? _differenceCents;

    public ObservableCollection<SiteDto> Sites { get; } = new();
    public ObservableCollection<CashOperatorSummaryDto> ByOperator { get; } = new();
    public ObservableCollection<CashMethodSummaryDto> ByMethod { get; } = new();
    public ObservableCollection<CashClosureDto> Closures { get; } = new();

    [ObservableProperty] private string _countedText = "";
    [ObservableProperty] private string _closureNotes = "";
    [ObservableProperty] private string _historyFrom = "";
    [ObservableProperty] private string _historyTo = "";

    public FiscalCloseViewModel Fiscal { get; }

    public CashViewModel(AppServices app) : base(app)
    {
        Fiscal = new FiscalCloseViewModel(app);
        Date = Iso.BusinessToday;
        // The history window defaults to the last 30 days. It is kept as text because it goes
        // straight into the query string.
        HistoryFrom = Iso.BusinessToday.AddDays(-30).ToString("yyyy-MM-dd");
        HistoryTo = Iso.BusinessToday.ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Either a status of "chiusa" or a set ClosedAt is enough to count the day as closed.
    /// </summary>
    public bool IsClosed => Summary?.Closure is { Status: "chiusa" } || Summary?.Closure?.ClosedAt is not null;
    public bool CanChooseSite => Session.IsAdmin;

    public void OnNavigatedTo()
    {
        OnPropertyChanged(nameof(CanChooseSite));
        // On the first visit the sites are fetched, and setting Site then starts a load through
        // OnSiteChanged. Later visits reload directly.
        if (Sites.Count == 0) _ = InitAsync();
        else _ = LoadAsync();
    }

    public void OnChange(ChangeEventDto change)
    {
        if (change.Entity is "sale" or "cash_closure") _ = LoadAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            var all = await Api.GetAsync<List<SiteDto>>("api/v1/sites");
            Replace(Sites, all.Where(s => s.Active));
            // Prefers the session's site and falls back to the first active one. With no active
            // sites Site stays null and nothing loads.
            Site = Sites.FirstOrDefault(s => s.Code == SiteCode) ?? Sites.FirstOrDefault();
        }
        catch (ApiException e)
        {
            Notifier.Error(e.Message);
        }
    }

    partial void OnDateChanged(DateTime value) => _ = LoadAsync();
    partial void OnSiteChanged(SiteDto? value)
    {
        if (value is not null) _ = LoadAsync();
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    private async Task LoadAsync()
    {
        // The site is captured before the await so the reply can be checked against the site that
        // was requested.
        var site = Site?.Code ?? SiteCode;
        await RunAsync(async () =>
        {
            var s = await Api.GetAsync<CashSummaryDto>($"api/v1/cash/summary?siteCode={site}&date={Date:yyyy-MM-dd}");
            // A reply for a site that is no longer selected is dropped.
            if (site != (Site?.Code ?? SiteCode)) return;
            Summary = s;
            Replace(ByOperator, Summary!.ByOperator);
            Replace(ByMethod, Summary.ByMethod);
            // The counted field is prefilled from a stored closure only when it is empty, so typed
            // input is kept. The euro suffix is stripped so the text parses back.
            if (Summary.Closure?.CashCountedCents is { } counted && string.IsNullOrEmpty(CountedText))
                CountedText = Money.Format(counted).Replace(" €", "");

            var history = await Api.GetAsync<List<CashClosureDto>>($"api/v1/cash/closures?siteCode={site}&from={HistoryFrom}&to={HistoryTo}");
            Replace(Closures, history);
        }, null, true);
        // Uses the same captured site and date as the summary request.
        await Fiscal.LoadAsync(site, Date);
    }

    partial void OnSummaryChanged(CashSummaryDto? value)
    {
        OnPropertyChanged(nameof(IsClosed));
        // A new summary brings a new expected cash figure, so the difference is recomputed from
        // the current text.
        OnCountedTextChanged(CountedText);
    }

    partial void OnCountedTextChanged(string value)
    {
        DifferenceCents = Summary is not null && Money.TryParseCents(value, out var counted)
            ? counted - Summary.CashCents
            : null;
    }

    [RelayCommand]
    private async Task Close()
    {
        // The snapshot fixes the figures shown in the dialog and posted, even if a reload replaces
        // Summary while the dialog is open.
        var snapshot = Summary;
        if (snapshot is null) return;
        if (!Money.TryParseCents(CountedText, out var counted))
        {
            Notifier.Warning("Inserisci i contanti contati in cassa.");
            return;
        }
        var diff = counted - snapshot.CashCents;
        var siteName = Sites.FirstOrDefault(s => s.Code == snapshot.SiteCode)?.Name ?? Site?.Name ?? Session.SiteName;
        if (!Dialogs.Confirm($"Chiusura {siteName} del {Iso.BusinessDateDisplay(snapshot.BusinessDate)}: vendite {snapshot.SalesCount}, totale {Money.Format(snapshot.TotalCents)}, contanti attesi {Money.Format(snapshot.CashCents)}, contati {Money.Format(counted)} (differenza {Money.Format(diff)}). Confermare?", "Chiusura di cassa"))
            return;

        await RunAsync(async () =>
        {
            await Api.PostAsync<CashClosureDto>("api/v1/cash/close", new CashClosureRequest(
                snapshot.SiteCode, snapshot.BusinessDate, null, counted, Clean(ClosureNotes),
                snapshot.Closure?.Version ?? 0, snapshot.CashCents, snapshot.TotalCents, snapshot.SalesCount));
            // Reloads before printing so IsClosed, the history and the printed summary reflect the
            // new closure.
            await LoadAsync();
            if (Dialogs.Confirm("Stampare il riepilogo della chiusura?", "Stampa"))
                Print();
        }, "Chiusura registrata.");
    }

    [RelayCommand] private void Print()
    {
        if (Summary is null) return;
        RunAsync(() =>
        {
            // Falls back to the session's site name and an empty operator name when none is
            // available.
            App.Printing.CashClosure(Summary, Site?.Name ?? Session.SiteName, Session.Operator?.DisplayName ?? "");
            return Task.CompletedTask;
        }, "Riepilogo inviato alla stampante.");
    }
}
