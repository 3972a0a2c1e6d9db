/*
 * Reloads the connectors list every five seconds while the view is loaded.
 */
using BelviNex.Client.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BelviNex.Client.Views;

public partial class ConnectorsView : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    public ConnectorsView()
    {
        InitializeComponent();
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
        _timer.Tick += (_, _) =>
        {
            // Ticks are skipped while hidden or while a reload is still running, so reloads never
            // overlap.
            if (IsVisible && DataContext is ConnectorsViewModel vm && !vm.IsBusy)
                vm.ReloadCommand.Execute(null);
        };
    }
}
