/*
 * Code-behind that turns telecom view events into TelecomViewModel calls: opening a tab loads that
 * tab's data, and double-clicking a customer result picks that customer.
 */
using System.Windows.Controls;
using System.Windows.Input;
using BelviNex.Client.ViewModels;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.Views;

public partial class TelecomView : UserControl
{
    public TelecomView()
    {
        InitializeComponent();
    }

    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes from nested lists and grids bubble up here; only the
        // tab control's own selection loads the data of the opened tab.
        if (e.Source is not TabControl tab || tab.SelectedItem is not TabItem item)
        {
            return;
        }
        // Tabs are matched by their header text, so a header renamed in XAML no longer triggers
        // its load; the reload task is started and not awaited.
        if (item.Header is "Scadenze e ricontatti" && DataContext is TelecomViewModel follow)
        {
            _ = follow.FollowUps.ReloadCommand.ExecuteAsync(null);
        }
        else if (item.Header is "Portali e connettori" && DataContext is TelecomViewModel portals)
        {
            portals.PortalsPanel.OnNavigatedTo();
        }
    }

    /// <summary>
    /// Acts on the list's current selection, so it does nothing unless that selection is a
    /// CustomerDto and the DataContext is a TelecomViewModel.
    /// </summary>
    private void CustomerResults_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBox list && list.SelectedItem is CustomerDto customer
            && DataContext is TelecomViewModel vm)
        {
            vm.PickCustomerCommand.Execute(customer);
        }
    }
}
