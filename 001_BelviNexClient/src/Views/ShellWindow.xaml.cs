/*
 * Main window that binds ShellViewModel, restores and saves its size, position and maximized state
 * through ClientSettings.User, and maps F1 to F7 to navigation targets. Closing can be cancelled
 * once when the view model offers an install; the next close then saves the bounds, calls the view
 * model's OnClosing and shuts the application down if this is the main window.
 */
using BelviNex.Client.Infrastructure;
using BelviNex.Client.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BelviNex.Client.Views;

public partial class ShellWindow : Window
{
    private readonly ShellViewModel _viewModel;
    private readonly ClientSettings _settings;
    /// <summary>
    /// Set after the first close is cancelled for an install offer, so OfferInstallOnClose is not
    /// asked a second time.
    /// </summary>
    private bool _installingOnClose;

    public ShellWindow(ShellViewModel viewModel, ClientSettings settings)
    {
        InitializeComponent();

        _viewModel = viewModel;
        _settings = settings;
        DataContext = viewModel;

        RestoreWindowBounds();

        // View-model initialization starts only after the window has loaded.
        Loaded += async (_, _) => await _viewModel.InitializeAsync();
        Closing += OnClosing;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private void RestoreWindowBounds()
    {
        var user = _settings.User;
        // Saved size is used only when both values exist and exceed 600 by 400; a saved 500-wide
        // window keeps the default size and position.
        if (user.WindowWidth is > 600 && user.WindowHeight is > 400)
        {
            Width = user.WindowWidth.Value;
            Height = user.WindowHeight.Value;
            // Left and top must lie at or past the virtual screen origin and below its width and
            // height minus 200, otherwise the default startup location stays.
            if (user.WindowLeft is { } left && user.WindowTop is { } top
                && left >= SystemParameters.VirtualScreenLeft
                && top >= SystemParameters.VirtualScreenTop
                && left < SystemParameters.VirtualScreenWidth - 200
                && top < SystemParameters.VirtualScreenHeight - 200)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
            }
        }

        // Maximized state is applied even when the saved size was rejected.
        if (user.WindowMaximized)
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_installingOnClose && _viewModel.OfferInstallOnClose())
        {
            _installingOnClose = true;
            e.Cancel = true;
            return;
        }

        var user = _settings.User;
        user.WindowMaximized = WindowState == WindowState.Maximized;
        // Bounds are saved only in the normal state, so a maximized or minimized close keeps the
        // last normal size and position.
        if (WindowState == WindowState.Normal)
        {
            user.WindowWidth = Width;
            user.WindowHeight = Height;
            user.WindowLeft = Left;
            user.WindowTop = Top;
        }

        _settings.SaveUser();
        _viewModel.OnClosing();
        if (Application.Current.MainWindow == this)
        {
            Application.Current.Shutdown();
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Function keys are ignored while the main view is hidden or an overlay is open.
        if (!_viewModel.IsMainVisible || _viewModel.Overlay is not null)
        {
            return;
        }

        var target = e.Key switch
        {
            Key.F1 => "dashboard",
            Key.F2 => "vendite",
            Key.F3 => "riparazioni",
            Key.F4 => "magazzino",
            Key.F5 => "clienti",
            Key.F6 => "cassa",
            Key.F7 => "chat",
            _ => null
        };

        if (target is null)
        {
            return;
        }

        _viewModel.GoToCommand.Execute(target);
        // Marking the key handled stops it from reaching the focused control.
        e.Handled = true;
    }
}
