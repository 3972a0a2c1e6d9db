/*
 * Code-behind whose two click handlers write the string "approved" or "declined" to the view
 * model's PosResolveOutcome. Either click does nothing when the DataContext is not a
 * DevicesSettingsViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using BelviNex.Client.ViewModels;

namespace BelviNex.Client.Views;

/// <summary>Devices &amp; Registration manager. Stamps the approved/declined
/// outcome on the view model.</summary>
public partial class DevicesSettingsView : UserControl
{
    public DevicesSettingsView() => InitializeComponent();

    private void OutcomeApproved(object sender, RoutedEventArgs e)
    {
        if (DataContext is DevicesSettingsViewModel vm) vm.PosResolveOutcome = "approved";
    }

    private void OutcomeDeclined(object sender, RoutedEventArgs e)
    {
        if (DataContext is DevicesSettingsViewModel vm) vm.PosResolveOutcome = "declined";
    }
}
