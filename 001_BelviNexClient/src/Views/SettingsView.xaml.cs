/*
 * Code-behind for a settings control that starts loading a tab's data when that tab is selected,
 * matched by its header text.
 */
using BelviNex.Client.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested lists and combo boxes too, so only a TabControl
        // source with a string-headed TabItem selected counts.
        if (DataContext is not SettingsViewModel model ||
            e.Source is not TabControl { SelectedItem: TabItem { Header: string header } })
        {
            return;
        }

        if (header == "Cassa, POS e connettori")
        {
            // The task is not awaited, and it starts again each time the tab is reselected.
            _ = model.Devices.InitializeAsync();
        }
        else if (header == "Sito web")
        {
            _ = model.SiteSync.InitializeAsync();
        }
    }
}
