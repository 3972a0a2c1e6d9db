/*
 * Hosts the admin tabs and refreshes the nested updates model when its tab is selected.
 */
using BelviNex.Client.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace BelviNex.Client.Views;

public partial class AdminView : UserControl
{
    public AdminView() { InitializeComponent(); }

    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // Checking e.Source ignores SelectionChanged events bubbling up from selectors inside the
        // tabs.
        if (e.Source is TabControl { SelectedItem: TabItem { Header: "Aggiornamenti" } } && DataContext is AdminViewModel vm)
            vm.Updates.OnNavigatedTo();
    }
}
