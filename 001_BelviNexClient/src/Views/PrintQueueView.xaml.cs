using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BelviNex.Client.ViewModels;

namespace BelviNex.Client.Views;

/// <summary>Tills &amp; Printers panel: the printer queue, refreshed periodically
/// while on screen.</summary>
public partial class PrintQueueView : UserControl
{
    // Polls only while the view is actually on screen (Unloaded fires when the
    // shell swaps panels), so the printer queue stays current without background work
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(10) };

    public PrintQueueView()
    {
        InitializeComponent();
        // Starting on Loaded and stopping on Unloaded ties polling to the panel being in the
        // shell.
        Loaded += (_, _) => _refresh.Start();
        Unloaded += (_, _) => _refresh.Stop();
        _refresh.Tick += (_, _) =>
        {
            // Skips a tick while the previous refresh is still running, so slow refreshes never
            // stack up.
            if (IsVisible && DataContext is PrintQueueViewModel vm && !vm.IsBusy)
                vm.RefreshCommand.Execute(null);
        };
    }
}
