using System.Windows.Controls;
using System.Windows.Input;
using BelviNex.Client.ViewModels;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.Views;

/// <summary>Dashboard panel. Double-clicking a recent sale/repair row hands the
/// record to the view model's matching open command.</summary>
public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();

    private void Sales_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only acts when the grid's selection is a sale and the view model is the dashboard one;
        // otherwise the double-click is ignored.
        if (sender is DataGrid g && g.SelectedItem is SaleDto s && DataContext is DashboardViewModel vm)
            vm.OpenSaleCommand.Execute(s);
    }

    private void Repairs_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Same guard as for sales: a double-click on a header or blank area with no RepairDto
        // selected does nothing.
        if (sender is DataGrid g && g.SelectedItem is RepairDto r && DataContext is DashboardViewModel vm)
            vm.OpenRepairCommand.Execute(r);
    }
}
