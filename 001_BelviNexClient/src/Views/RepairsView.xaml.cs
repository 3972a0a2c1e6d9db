/*
 * Code-behind for a repairs control that turns double-clicks in two result lists into view-model
 * commands: a customer item goes to PickCustomerCommand and a product item to AddPartCommand.
 */
using BelviNex.Client.ViewModels;
using BelviNex.Core.Contracts;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BelviNex.Client.Views;

public partial class RepairsView : UserControl
{
    /// <summary>
    /// Null when DataContext is not a RepairsViewModel, so the handlers below then do nothing.
    /// </summary>
    private RepairsViewModel? ViewModel => DataContext as RepairsViewModel;

    public RepairsView()
    {
        InitializeComponent();
    }

    private void CustomerResults_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBox { SelectedItem: CustomerDto customer })
        {
            ViewModel?.PickCustomerCommand.Execute(customer);
        }
    }

    private void PartResults_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBox { SelectedItem: ProductDto product })
        {
            ViewModel?.AddPartCommand.Execute(product);
        }
    }
}
