/*
 * Keeps the dashboard's summary, recent sales, recent repairs and alerts in step with the server.
 * Arriving on this view, the Refresh command or a change to sale, repair, stock, terminal, chat or
 * admin_payment data reloads everything from one API call. The three lists are then refilled from
 * that single response, and the other commands move to other screens.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.ViewModels;

public sealed partial class DashboardViewModel : ViewModelBase, INavigationAware, IChangeAware
{
    [ObservableProperty] private DashboardDto? _data;
    public ObservableCollection<SaleDto> RecentSales { get; } = new();
    public ObservableCollection<RepairDto> RecentRepairs { get; } = new();
    public ObservableCollection<string> Alerts { get; } = new();
    [ObservableProperty] private string _siteName = "";
    public DashboardViewModel(AppServices app) : base(app) { }
    /// <summary>
    /// The reload task is discarded, so navigation does not wait for it.
    /// </summary>
    public void OnNavigatedTo() => _ = LoadAsync();
    public void OnChange(ChangeEventDto change)
    {
        // Changes to any other entity leave the loaded data as it is.
        if (change.Entity is "sale" or "repair" or "stock" or "terminal" or "chat" or "admin_payment") _ = LoadAsync();
    }
    [RelayCommand] private Task Refresh() => LoadAsync();
    private async Task LoadAsync() => await RunAsync(async () =>
    {
        Data = await Api.GetAsync<DashboardDto>("api/v1/dashboard");
        SiteName = Session.SiteName;
        // These collections are get-only, so the same instances are refilled instead of being
        // swapped.
        Replace(RecentSales, Data.RecentSales);
        Replace(RecentRepairs, Data.RecentRepairs);
        Replace(Alerts, Data.Alerts);
    });
    [RelayCommand] private void NewSale() => Shell.GoToCommand.Execute("vendite");
    /// <summary>
    /// Opens the repairs view first, then starts a new repair on the instance it returns.
    /// </summary>
    [RelayCommand] private void NewRepair() => Shell.NavigateTo<RepairsViewModel>().NewCommand.Execute(null);
    [RelayCommand] private void OpenRepair(RepairDto? repair) { if (repair != null) Shell.NavigateTo<RepairsViewModel>().Select(repair.Id); }
    [RelayCommand] private void OpenSale(SaleDto? sale) { if (sale != null) Shell.NavigateTo<SalesViewModel>().ShowSale(sale.Id); }
}
