/*
 * Code-behind for a sales control that keeps keyboard focus on ScanBox and forwards double-clicked
 * products and customers to SalesViewModel commands.
 */
using BelviNex.Client.ViewModels;
using BelviNex.Core.Contracts;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BelviNex.Client.Views;

public partial class SalesView : UserControl
{
    private SalesViewModel? ViewModel => DataContext as SalesViewModel;

    public SalesView()
    {
        InitializeComponent();
        // Focus is set once the view is loaded, so the scan box is ready for input as soon as it
        // appears.
        Loaded += (_, _) => ScanBox.Focus();
    }

    private void ProductResults_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBox { SelectedItem: ProductDto product })
        {
            ViewModel?.AddProductCommand.Execute(product);
            // Focus returns to ScanBox after adding, so the next scan is not typed into the list.
            ScanBox.Focus();
        }
    }

    private void CustomerResults_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBox { SelectedItem: CustomerDto customer })
        {
            ViewModel?.PickCustomerCommand.Execute(customer);
        }
    }
}
