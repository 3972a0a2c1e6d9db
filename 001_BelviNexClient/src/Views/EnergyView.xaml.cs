using System.Windows.Controls;
using System.Windows.Input;
using BelviNex.Client.ViewModels;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.Views;

public partial class EnergyView : UserControl
{
    public EnergyView() => InitializeComponent();

    /// <summary>Double-click a customer candidate to pick it (no extra Pick step).</summary>
    private void CustomerResults_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Picks directly on double-click, so a click without a selected CustomerDto is ignored.
        if (sender is ListBox lb && lb.SelectedItem is CustomerDto c && DataContext is EnergyViewModel vm)
            vm.PickCustomerCommand.Execute(c);
    }
}
