/*
 * Starts the WPF desktop client. If no provider was supplied through UseServices, OnStartup sets
 * the Italian culture for threads and XAML, allows only one running instance per user session
 * through a named mutex, and sends unhandled exceptions from the dispatcher, the AppDomain and
 * unobserved tasks to local diagnostics. It then builds the container from the loaded settings,
 * applies the theme of the last user and shows the shell. BuildServices makes shared services and
 * the shell singletons and page view models transient, so each resolution gives a fresh page
 * model. OnExit disposes the realtime service and releases the mutex.
 */
using BelviNex.Client.Infrastructure;
using BelviNex.Client.ViewModels;
using BelviNex.Client.Views;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

namespace BelviNex.Client;

public partial class App : Application
{
    /// <summary>
    /// Assigned by UseServices or OnStartup and unset before that, so the exception handlers reach
    /// it only through null-conditional access.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;
    /// <summary>
    /// Held in a static field so ownership lasts for the whole process; OnExit disposes it.
    /// </summary>
    private static Mutex? _singleInstance;
    private static bool _servicesProvided;

    /// <summary>
    /// Once this is called, OnStartup skips culture setup, the single-instance check, the exception
    /// handlers and showing the shell.
    /// </summary>
    public static void UseServices(IServiceProvider services) { ArgumentNullException.ThrowIfNull(services); Services = services; _servicesProvided = true; }
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (_servicesProvided) return;
        var culture = CultureInfo.GetCultureInfo("it-IT");
        CultureInfo.DefaultThreadCurrentCulture = culture; CultureInfo.DefaultThreadCurrentUICulture = culture;
        // The defaults affect only threads created later, so the already running UI thread is set
        // separately.
        System.Threading.Thread.CurrentThread.CurrentCulture = culture; System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
        // XAML bindings format numbers and dates by the element Language, not the thread culture,
        // so without this override they would use en-US.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
        // With initiallyOwned true, first is false when the mutex already exists in this session,
        // meaning another instance holds it.
        _singleInstance = new Mutex(true, @"Local\BelviNexDesktop", out bool first);
        if (!first) { MessageBox.Show("BELVINEX è già aperto su questa postazione.", "BELVINEX", MessageBoxButton.OK, MessageBoxImage.Information); Shutdown(); return; }
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // An AppDomain-level exception cannot be marked handled here, so it is only logged.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => DiagnosticsService.WriteLocal("fatal", args.ExceptionObject.ToString() ?? "errore sconosciuto");
        // The task exception is marked observed after logging.
        TaskScheduler.UnobservedTaskException += (_, args) => { DiagnosticsService.WriteLocal("task", args.Exception.ToString()); args.SetObserved(); };
        try
        {
            // The loaded settings become the singleton instance, so ThemeService and the shell
            // read the same object.
            Services = BuildServices(ClientSettings.Load());
            Services.GetRequiredService<ThemeService>().ApplyFor(Services.GetRequiredService<ClientSettings>().User.LastUsername);
            var shell = Services.GetRequiredService<ShellWindow>();
            MainWindow = shell; shell.Show();
        }
        catch (Exception ex)
        {
            DiagnosticsService.WriteLocal("fatal", "Avvio impossibile: " + ex.ToString());
            MessageBox.Show("Impossibile avviare BELVINEX.\n\n" + ex.GetBaseException().Message + "\n\nIl dettaglio è nel registro della postazione (%AppData%\\BELVINEX\\log).", "BELVINEX", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks a failed start; the full exception is already in the local log.
            Shutdown(1);
        }
    }
    public static ServiceProvider BuildServices(ClientSettings settings)
    {
        var sc = new ServiceCollection();
        sc.AddSingleton(settings);
        sc.AddSingleton<ApiClient>();
        sc.AddSingleton<SessionService>();
        sc.AddSingleton<DiagnosticsService>();
        sc.AddSingleton<RealtimeService>();
        sc.AddSingleton<NavigationService>();
        sc.AddSingleton<Notifier>();
        sc.AddSingleton<UpdateAgent>();
        sc.AddSingleton<ThemeService>();
        sc.AddSingleton<PrintingService>();
        sc.AddSingleton<AppServices>();
        sc.AddSingleton<ShellViewModel>();
        sc.AddSingleton<ShellWindow>();
        // Transient registrations give each resolution a new view model with no state left from an
        // earlier visit.
        sc.AddTransient<StartupViewModel>(); sc.AddTransient<LoginViewModel>(); sc.AddTransient<DashboardViewModel>(); sc.AddTransient<SalesViewModel>(); sc.AddTransient<ProductsViewModel>(); sc.AddTransient<PriceBatchesViewModel>();
        sc.AddTransient<UpdatesViewModel>(); sc.AddTransient<RepairsViewModel>(); sc.AddTransient<CustomersViewModel>(); sc.AddTransient<SuppliersViewModel>();
        sc.AddTransient<TelecomViewModel>(); sc.AddTransient<EnergyViewModel>(); sc.AddTransient<CashViewModel>(); sc.AddTransient<ChatViewModel>(); sc.AddTransient<RechargesViewModel>();
        sc.AddTransient<VodafoneBusinessViewModel>(); sc.AddTransient<AdminViewModel>(); sc.AddTransient<SettingsViewModel>(); sc.AddTransient<SiteAdminViewModel>();
        sc.AddTransient<SupplierCatalogViewModel>(); sc.AddTransient<TablePreferencesViewModel>(); sc.AddTransient<ImportViewModel>(); sc.AddTransient<DiagnosticsViewModel>();
        sc.AddTransient<PrintQueueViewModel>();
        sc.AddTransient<ReportsViewModel>(); sc.AddTransient<StatisticsViewModel>(); sc.AddTransient<TreasuryViewModel>();
        sc.AddTransient<ConnectorsViewModel>();
        sc.AddTransient<TransportsViewModel>();
        return sc.BuildServiceProvider();
    }

    /// <summary>
    /// Logs locally first, then tries the notifier and falls back to a message box if it throws;
    /// ReportAsync is not awaited, so only exceptions it throws synchronously reach its catch.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        DiagnosticsService.WriteLocal("ui", e.Exception.ToString());
        try { Services?.GetService<Notifier>()?.Error("Errore imprevisto: " + e.Exception.Message); } catch { MessageBox.Show(e.Exception.Message, "Errore imprevisto", MessageBoxButton.OK, MessageBoxImage.Error); }
        try { Services?.GetService<DiagnosticsService>()?.ReportAsync("error", "ui", e.Exception.GetType().Name, e.Exception.Message, e.Exception.StackTrace); } catch { /* registrazione best effort */ }
        // Marking the exception handled keeps the application running after a UI error.
        e.Handled = true;
    }
    /// <summary>
    /// Realtime disposal is wrapped so a failure there still lets the mutex be released.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) { try { Services?.GetService<RealtimeService>()?.Dispose(); } catch { } _singleInstance?.Dispose(); base.OnExit(e); }
}
