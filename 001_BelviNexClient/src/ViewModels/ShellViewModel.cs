/*
 * Runs the operator's main window: the login and startup overlays, the role-filtered side menu,
 * the status bar, display preferences, the chat popup and the update banner. The constructor loads
 * preferences for the last username and subscribes to session, realtime and navigation events. It
 * also starts a 30-second clock and a 2-second chat poll. InitializeAsync checks the terminal and
 * picks a startup or login overlay; a successful login runs OnLoggedIn, which reloads preferences,
 * rebuilds the menu, starts realtime and, only once, the update agent. The _navigating flag keeps
 * menu selection and navigation from triggering each other, and _loadingPreferences keeps bulk
 * preference loads from saving.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Converters;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Security;
using Microsoft.Extensions.DependencyInjection;

namespace BelviNex.Client.ViewModels;

/// <summary>
/// Guscio dell'operatore: accesso, barra, menu per ruolo, stato effettivo della postazione.
/// </summary>
public sealed partial class ShellViewModel : ViewModelBase
{
    /// <summary>
    /// Channel of the chat popup currently on screen, used by OpenChatNotice; it is cleared
    /// whenever the login overlay is shown and at logout.
    /// </summary>
    private ChatChannelDto? _noticeChannel;

    [ObservableProperty] private bool _showChatNotice;
    /// <summary>
    /// Startup or login view model drawn over the main content; OnLoggedIn sets it to null to hand
    /// control to the main view.
    /// </summary>
    [ObservableProperty] private ObservableObject? _overlay;
    /// <summary>
    /// When true, RebuildMenu keeps only items flagged InSimplified; it is kept in step with
    /// WorkMode in both directions.
    /// </summary>
    [ObservableProperty] private bool _simplified;

    public IReadOnlyList<Choice> WorkModes { get; } = new[]
    {
        new Choice("simple", "Semplice · banco"),
        new Choice("advanced", "Avanzata · completa")
    };

    [ObservableProperty] private Choice _workMode = new("advanced", "Avanzata · completa");

    /// <summary>
    /// Visible menu, rebuilt from AllItems by RebuildMenu; GoTo may also append an item that the
    /// current filter had left out.
    /// </summary>
    public ObservableCollection<NavItem> Items { get; } = new();
    /// <summary>
    /// Set from the dashboard endpoint and also recomputed as the sum of unread counts when the
    /// chat channels are fetched.
    /// </summary>
    [ObservableProperty] private int _unreadMessages;
    [ObservableProperty] private int _pendingTerminals;

    [ObservableProperty] private string _statusText = "Avvio…";
    /// <summary>
    /// ARGB colour string chosen per connection state by RefreshStatus; the initial value matches
    /// its fallback case.
    /// </summary>
    [ObservableProperty] private string _statusBrush = "#FFA7A9AE";
    [ObservableProperty] private string _operatorText = "";
    [ObservableProperty] private bool _isMainVisible;
    [ObservableProperty] private NavItem? _selectedItem;
    /// <summary>
    /// Ensures the update agent is wired and started only once per process, even across several
    /// logins, so its handlers do not stack.
    /// </summary>
    private bool _updatesStarted;
    [ObservableProperty] private string _chatNoticeTitle = "";

    [ObservableProperty] private string _chatNoticeBody = "";
    [ObservableProperty] private Choice _theme = ThemeService.Themes[1];
    [ObservableProperty] private Choice _layout = ThemeService.Layouts[0];

    /// <summary>
    /// While true, the theme, effects and layout handlers neither apply nor save; the simplified
    /// handler still rebuilds the menu but skips saving.
    /// </summary>
    private bool _loadingPreferences;

    [ObservableProperty] private bool _reduceEffects;
    private readonly IServiceProvider _services;

    /// <summary>
    /// Polls the chat every 2 seconds as a backstop to realtime chat events.
    /// </summary>
    private readonly DispatcherTimer _chatPoll = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// The clock text has minute precision, so a 30-second refresh keeps it at most half a minute
    /// late.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Re-entrancy guard: a poll tick and a realtime event arriving together must not run two
    /// fetches that race on _lastNoticeId.
    /// </summary>
    private bool _loadingNotice;
    /// <summary>
    /// Id of the newest message already shown as a popup, so each message pops up at most once;
    /// reset to 0 at logout.
    /// </summary>
    private long _lastNoticeId;

    /// <summary>
    /// Set while Navigate or NavigateTo updates SelectedItem, so OnSelectedItemChanged does not
    /// start a second navigation.
    /// </summary>
    private bool _navigating;

    public ShellViewModel(AppServices app, IServiceProvider services) : base(app)
    {
        _services = services;
        // Uses the last username so the login screen already has that user's theme; OnLoggedIn
        // reloads for the operator who actually signs in.
        LoadPreferencesFor(app.Settings.User.LastUsername);
        Session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(SessionService.Connection) or nameof(SessionService.ConnectionMessage)
                or nameof(SessionService.Operator) or nameof(SessionService.SiteCode))
            {
                RefreshStatus();
            }
        };

        // On expiry the login overlay appears over the kept main content, because ShowLogin leaves
        // IsMainVisible equal to Session.IsLoggedIn.
        Session.SessionExpired += (_, _) =>
            ShowLogin("Sessione scaduta: inserisci di nuovo il PIN. Il lavoro in corso è stato conservato.");

        App.Realtime.ChangeReceived += OnChange;

        // Current and CurrentTitle are computed from the navigation service, so their change
        // notifications are re-raised here.
        App.Navigation.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(NavigationService.Current))
            {
                OnPropertyChanged(nameof(Current));
                OnPropertyChanged(nameof(CurrentTitle));
            }
        };

        _clock.Tick += (_, _) => OnPropertyChanged(nameof(Now));
        _clock.Start();

        _chatPoll.Tick += (_, _) =>
        {
            // RefreshChatNoticeAsync repeats these checks, but testing here avoids starting a task
            // on every tick while logged out.
            if (Session.IsLoggedIn && Can(Permission.ChatUse))
            {
                _ = RefreshChatNoticeAsync();
            }
        };
        _chatPoll.Start();
    }

    public Notifier Notifier => App.Notifier;

    public SessionService SessionInfo => Session;

    public ObservableObject? Current => App.Navigation.Current;

    /// <summary>
    /// Takes the title of the visible menu item whose view model type matches the current view; it
    /// falls back to the fixed name when there is no view or the view's item is filtered out of
    /// Items.
    /// </summary>
    public string CurrentTitle => Items.FirstOrDefault(i => i.ViewModelType == Current?.GetType())?.Title
                                  ?? "BELVINEX";

    /// <summary>
    /// The Italian culture is fixed, so day and month names stay Italian whatever the system
    /// culture is.
    /// </summary>
    public string Now => DateTime.Now.ToString("dddd d MMMM yyyy · HH:mm",
        System.Globalization.CultureInfo.GetCultureInfo("it-IT"));

    public string Version => AppInfo.Version;

    public UpdateAgent Updates => App.Updates;

    public IReadOnlyList<Choice> Themes => ThemeService.Themes;

    public IReadOnlyList<Choice> Layouts => ThemeService.Layouts;

    public string ModeText => Simplified
        ? "Modalità semplice: operazioni di banco, i dettagli quando servono"
        : "Modalità avanzata: tutti i moduli consentiti dal ruolo";

    public bool IsModernLayout => Layout.Code == "moderno";

    public string LayoutText => IsModernLayout
        ? "Moderno: controlli ridisegnati, tabelle ariose, barre sottili"
        : "Classico: controlli di Windows, tabelle compatte";

    /// <summary>
    /// OnSimplifiedChanged writes WorkMode back; the cycle stops because the generated Simplified
    /// setter does nothing when the bool is unchanged.
    /// </summary>
    partial void OnWorkModeChanged(Choice value)
    {
        Simplified = value.Code == "simple";
    }

    partial void OnSimplifiedChanged(bool value)
    {
        // Copied into the session so other components can read the current mode.
        Session.Simplified = value;
        WorkMode = WorkModes.First(x => x.Code == (value ? "simple" : "advanced"));
        RebuildMenu();
        OnPropertyChanged(nameof(ModeText));
        if (!_loadingPreferences)
        {
            SavePreferences();
        }
    }

    /// <summary>
    /// Reacts only to a user's menu selection; a null selection or one set during navigation is
    /// ignored.
    /// </summary>
    partial void OnSelectedItemChanged(NavItem? value)
    {
        if (value is null || _navigating)
        {
            return;
        }

        Navigate(value);
    }

    /// <summary>
    /// An unknown theme code is ignored; a known one goes through OnThemeChanged, which applies and
    /// saves it.
    /// </summary>
    [RelayCommand]
    private void SetTheme(string code)
    {
        var candidate = ThemeService.Themes.FirstOrDefault(t => t.Code == code);
        if (candidate is not null)
        {
            Theme = candidate;
        }
    }

    [RelayCommand]
    private void SetMode(string mode)
    {
        // Only the exact string "semplice" selects simplified mode; any other parameter value
        // selects advanced mode.
        Simplified = mode == "semplice";
    }

    [RelayCommand]
    private void SetLayout(string code)
    {
        var candidate = ThemeService.Layouts.FirstOrDefault(l => l.Code == code);
        if (candidate is not null)
        {
            Layout = candidate;
        }
    }

    /// <summary>
    /// Apply takes theme, reduced effects and layout together, so each of the three handlers passes
    /// the other two current values along.
    /// </summary>
    partial void OnThemeChanged(Choice value)
    {
        if (_loadingPreferences)
        {
            return;
        }

        App.Themes.Apply(value.Code, ReduceEffects, Layout.Code);
        SavePreferences();
    }

    partial void OnReduceEffectsChanged(bool value)
    {
        if (_loadingPreferences)
        {
            return;
        }

        App.Themes.Apply(Theme.Code, value, Layout.Code);
        SavePreferences();
    }

    partial void OnLayoutChanged(Choice value)
    {
        // Raised before the loading check so the layout-derived bindings also update during
        // LoadPreferencesFor.
        OnPropertyChanged(nameof(IsModernLayout));
        OnPropertyChanged(nameof(LayoutText));
        if (_loadingPreferences)
        {
            return;
        }

        App.Themes.Apply(Theme.Code, ReduceEffects, value.Code);
        SavePreferences();
    }

    private void LoadPreferencesFor(string username)
    {
        // The four properties are assigned with _loadingPreferences set, so their handlers skip
        // applying and saving; a single Apply with the stored values then renders them at once.
        var prefs = App.Themes.PreferencesFor(username);
        _loadingPreferences = true;
        try
        {
            // An unknown stored theme or layout falls back to Themes[1] or Layouts[0], the same
            // defaults as the field initialisers.
            Theme = ThemeService.Themes.FirstOrDefault(t => t.Code == prefs.Theme) ?? ThemeService.Themes[1];
            ReduceEffects = prefs.ReduceEffects;
            Simplified = prefs.SimplifiedMode;
            Layout = ThemeService.Layouts.FirstOrDefault(l => l.Code == prefs.Layout) ?? ThemeService.Layouts[0];
            App.Themes.Apply(prefs.Theme, prefs.ReduceEffects, prefs.Layout);
        }
        finally
        {
            // Reset in finally so a throwing Apply cannot leave every later preference change
            // unsaved.
            _loadingPreferences = false;
        }
    }

    private void SavePreferences()
    {
        // Saved under the logged-in operator; the username passed is null when no operator is
        // logged in.
        App.Themes.Save(Session.Operator?.Username, Theme.Code, ReduceEffects, Simplified, Layout.Code);
    }

    public async Task InitializeAsync()
    {
        // Already online and logged in, for example when called again, so only the status bar is
        // refreshed.
        if (Session.IsLoggedIn && Session.Connection == ConnectionState.Online)
        {
            RefreshStatus();
            return;
        }

        StatusText = "Collegamento al server…";
        var status = await Session.RefreshTerminalStatusAsync();
        // The connection state left by the terminal check picks the overlay: Online goes to login,
        // Pending and Revoked show the server message, Offline shows the session message, and any
        // other state, such as Unpaired, starts pairing.
        switch (Session.Connection)
        {
            case ConnectionState.Online:
                ShowLogin(null);
                break;
            case ConnectionState.Pending:
                ShowStartup(StartupViewModel.Mode.WaitingApproval, status?.Message);
                break;
            case ConnectionState.Revoked:
                ShowStartup(StartupViewModel.Mode.Revoked, status?.Message);
                break;
            case ConnectionState.Offline:
                ShowStartup(StartupViewModel.Mode.Offline, Session.ConnectionMessage);
                break;
            default:
                ShowStartup(StartupViewModel.Mode.Pairing, null);
                break;
        }

        RefreshStatus();
    }

    public void ShowStartup(StartupViewModel.Mode mode, string? message)
    {
        // A fresh StartupViewModel is resolved each time, and its Completed event leads to the
        // login overlay.
        var startup = _services.GetRequiredService<StartupViewModel>();
        startup.Completed += (_, _) => ShowLogin(null);
        startup.Start(mode, message);
        Overlay = startup;
        IsMainVisible = false;
    }

    public void ShowLogin(string? message)
    {
        ShowChatNotice = false;
        ChatNoticeTitle = "";
        ChatNoticeBody = "";
        _noticeChannel = null;
        // Reusing the existing login overlay only updates its message, which avoids subscribing
        // LoggedIn a second time.
        if (Overlay is LoginViewModel already)
        {
            already.Message = message;
            return;
        }

        var login = _services.GetRequiredService<LoginViewModel>();
        login.Message = message;
        login.LoggedIn += (_, _) => OnLoggedIn();
        login.PairingRequested += (_, _) => ShowStartup(StartupViewModel.Mode.Pairing, null);
        Overlay = login;
        // Stays true only when the session is still logged in, as after expiry, so the kept work
        // remains visible under the PIN prompt.
        IsMainVisible = Session.IsLoggedIn;
        _ = login.PrepareAsync();
    }

    private void OnLoggedIn()
    {
        // The main content is hidden only on a fresh login, not when re-entering the PIN after
        // expiry; in that case the current view is kept.
        var firstTime = !IsMainVisible;
        LoadPreferencesFor(Session.Operator?.Username);
        Overlay = null;
        IsMainVisible = true;
        RebuildMenu();
        App.Realtime.Start();
        if (firstTime || Current == null)
        {
            App.Navigation.Reset();
            // The first item is always "dashboard": it has no required permission, is flagged
            // InSimplified and passes none of the key rules, so every filter keeps it.
            Navigate(Items.First());
        }

        // Fire-and-forget; API failures are swallowed inside RefreshBadgesAsync.
        _ = RefreshBadgesAsync();
        if (!_updatesStarted)
        {
            _updatesStarted = true;
            StartUpdateAgent();
        }

        RefreshStatus();
    }

    private void RebuildMenu()
    {
        // Filters keep AllItems order. "catalogo-fornitori" needs SalesCreate, or SiteSettingsEdit
        // together with SupplierPriceListsManage (&& binds tighter than ||). "sito-admin" needs
        // SiteSettingsEdit, "listini" and "aggiornamenti" need an admin on top of their Required
        // permission, and then every item must pass its Required permission and the simplified
        // filter. For example, in simplified mode "fornitori" is dropped even with no permission
        // attached.
        var items = AllItems
            .Where(i => i.Key != "catalogo-fornitori"
                        || Can(Permission.SalesCreate)
                        || Can(Permission.SiteSettingsEdit) && Can(Permission.SupplierPriceListsManage))
            .Where(i => i.Key != "sito-admin"
                        || Can(Permission.SiteSettingsEdit)
                        || Can(Permission.SiteSettingsEdit)
                        || Can(Permission.SiteSettingsEdit))
            .Where(i => i.Key is not ("listini" or "aggiornamenti") || Session.IsAdmin)
            .Where(i => !i.Required.HasValue || Can(i.Required.Value))
            .Where(i => !Simplified || i.InSimplified)
            .ToList();
        BelviNex.Client.ViewModels.ViewModelBase.Replace(Items, items);
        // The current view's item may have appeared or disappeared, which changes CurrentTitle.
        OnPropertyChanged(nameof(CurrentTitle));
    }

    public void Navigate(NavItem item)
    {
        // A request arriving while another navigation is running is dropped rather than queued.
        if (_navigating)
        {
            return;
        }

        _navigating = true;
        try
        {
            // NavigationService.Navigate is generic and the item's type is known only at run time,
            // so the closed method is built by reflection and invoked without arguments.
            typeof(NavigationService).GetMethod(nameof(NavigationService.Navigate))!
                .MakeGenericMethod(item.ViewModelType)
                .Invoke(App.Navigation, null);
            if (SelectedItem != item)
            {
                SelectedItem = item;
            }

            OnPropertyChanged(nameof(CurrentTitle));
        }
        finally
        {
            _navigating = false;
        }
    }

    /// <summary>Naviga alla vista indicata e allinea la voce selezionata del menu senza rinavigare.</summary>
    public T NavigateTo<T>() where T : ObservableObject
    {
        // The target view may be missing from Items because the menu filters hid it; in that case
        // the selection stays as it was.
        _navigating = true;
        try
        {
            var vm = App.Navigation.Navigate<T>();
            var item = Items.FirstOrDefault(i => i.ViewModelType == typeof(T));
            if (item is not null && SelectedItem != item)
            {
                SelectedItem = item;
            }

            OnPropertyChanged(nameof(CurrentTitle));
            return vm;
        }
        finally
        {
            _navigating = false;
        }
    }

    [RelayCommand]
    private void GoTo(string key)
    {
        // Searches AllItems rather than Items, so a key hidden by simplified mode is still
        // reachable; the permission checks below repeat RebuildMenu's rules but not the simplified
        // filter.
        var item = AllItems.FirstOrDefault(i => i.Key == key);
        if (item is null)
        {
            return;
        }

        if (item.Key == "sito-admin"
            && !Can(Permission.SiteSettingsEdit)
            && !Can(Permission.SiteSettingsEdit)
            && !Can(Permission.SiteSettingsEdit))
        {
            Notifier.Warning("Funzione non abilitata.");
            return;
        }

        if (item.Key == "catalogo-fornitori"
            && !Can(Permission.SalesCreate)
            && !(Can(Permission.SiteSettingsEdit) && Can(Permission.SupplierPriceListsManage)))
        {
            Notifier.Warning("Funzione non abilitata.");
            return;
        }

        if (item.Key is ("listini" or "aggiornamenti") && !Session.IsAdmin)
        {
            Notifier.Warning("Sezione non disponibile con i tuoi permessi.");
            return;
        }

        if (item.Required is { } p && !Can(p))
        {
            Notifier.Warning("Sezione non disponibile con i tuoi permessi.");
            return;
        }

        if (!Items.Contains(item))
        {
            // Appends the item at the end of the menu until the next RebuildMenu; for example,
            // "fornitori" in simplified mode passes every check and is added here.
            Items.Add(item);
        }

        Navigate(item);
    }

    [RelayCommand]
    private async Task Logout()
    {
        // Background services stop before the session logout is awaited.
        App.AutomaticLabels.Stop();
        App.Realtime.Stop();
        await Session.LogoutAsync();
        ShowChatNotice = false;
        ChatNoticeTitle = "";
        ChatNoticeBody = "";
        _noticeChannel = null;
        // Cleared so the next operator gets popups for messages already shown to this one.
        _lastNoticeId = 0;
        App.Navigation.Reset();
        IsMainVisible = false;
        ShowLogin(null);
    }

    [RelayCommand]
    private void ToggleSimplified() => Simplified = !Simplified;

    [RelayCommand]
    private async Task InstallUpdate()
    {
        // Installation needs three gates: a verified ready version, no busy reasons, and the
        // operator's confirmation.
        var version = App.Updates.ReadyVersion;
        if (version is null)
        {
            Notifier.Info("Nessun aggiornamento verificato in attesa.");
            return;
        }

        var busy = App.Updates.BusyReasons();
        if (busy.Count > 0)
        {
            // Every busy reason is listed, joined with "; ".
            Notifier.Warning("Aggiornamento rinviato: " + string.Join("; ", busy));
            return;
        }

        if (!Dialogs.Confirm($"Installare la versione {version}? Il programma si chiude e si riapre aggiornato; impostazioni, abbinamento e dati restano.",
                "Aggiornamento"))
        {
            return;
        }

        await App.Updates.InstallNowAsync();
    }

    [RelayCommand]
    private void MinimizeChatNotice()
    {
        ShowChatNotice = false;
    }

    [RelayCommand]
    private void OpenChatNotice()
    {
        if (_noticeChannel is null)
        {
            return;
        }

        // Opens the chat view and hands it the channel from the popup.
        App.Navigation.Navigate<ChatViewModel>().Channel = _noticeChannel;
        ShowChatNotice = false;
    }

    private void StartUpdateAgent()
    {
        // Notes are appended after a blank line only when they are not blank.
        App.Updates.AskOperator = (version, notes) =>
            Dialogs.Confirm(
                $"È pronta la versione {version} di BELVINEX.{(string.IsNullOrWhiteSpace(notes) ? "" : "\n\n" + notes)}\n\nInstallarla adesso? Il programma si chiude e si riapre aggiornato.",
                "Aggiornamento pronto");
        App.Updates.IsOperatorPresent = () => Session.IsLoggedIn;
        // Shutdown is posted to the dispatcher so it runs on the UI thread, whatever thread the
        // update agent calls from.
        App.Updates.RequestShutdown = () => Application.Current?.Dispatcher.InvokeAsync(() =>
            Application.Current.Shutdown());
        // The banner properties are computed from the agent, so its changes are re-raised here;
        // this handler is attached only once because of _updatesStarted.
        App.Updates.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(UpdateAgent.HasReadyUpdate) or nameof(UpdateAgent.ReadyVersion)
                or nameof(UpdateAgent.LastOutcome))
            {
                OnPropertyChanged(nameof(UpdateBannerText));
                OnPropertyChanged(nameof(HasUpdateBanner));
            }
        };
        App.Updates.Start();
        // A result from a previous run is shown once, as a notification, after the agent starts.
        if (App.Updates.LastOutcome is { } outcome)
        {
            Notifier.Info(outcome);
        }
    }

    public bool HasUpdateBanner => App.Updates.HasReadyUpdate;

    public string UpdateBannerText
    {
        get
        {
            var version = App.Updates.ReadyVersion;
            if (version is null)
            {
                return "";
            }

            // Trim drops the trailing space when Message is null or empty, leaving only the
            // version sentence.
            return $"È pronta la versione {version} di BELVINEX (verificata). {App.Updates.Message}".Trim();
        }
    }

    public async Task RefreshBadgesAsync()
    {
        if (!Session.IsLoggedIn)
        {
            return;
        }

        // Only ApiException is caught; the badges keep their last values until the next successful
        // call.
        try
        {
            var dashboard = await Api.GetAsync<DashboardDto>("api/v1/dashboard");
            UnreadMessages = dashboard.UnreadMessages;
            PendingTerminals = dashboard.PendingTerminals;
        }
        catch (ApiException)
        {
            // I badge non sono essenziali: la barra segue la connessione.
        }
    }

    private void OnChange(object? sender, ChangeEventDto change)
    {
        // The current view gets the change first when it implements IChangeAware.
        if (Current is IChangeAware live)
        {
            live.OnChange(change);
        }

        // Chat and terminal changes can alter the unread and pending badges; chat changes also
        // refresh the popup.
        if (change.Entity is "chat" or "terminal")
        {
            _ = RefreshBadgesAsync();
        }

        if (change.Entity == "chat")
        {
            _ = RefreshChatNoticeAsync();
        }
    }

    private async Task RefreshChatNoticeAsync()
    {
        if (!Session.IsLoggedIn || !Can(Permission.ChatUse) || _loadingNotice)
        {
            return;
        }

        _loadingNotice = true;
        try
        {
            // The operator id is captured before any await so the checks after the requests can
            // detect a logout or operator switch in between.
            var meId = Session.Operator?.Id;
            ChatChannelDto? unreadChannel;
            try
            {
                var channels = await Api.GetAsync<List<ChatChannelDto>>("api/v1/chat/channels");
                // Takes the unread channel with the most recent message; channels without unread
                // messages are ignored.
                unreadChannel = channels
                    .Where(x => x.UnreadCount > 0)
                    .OrderByDescending(x => x.LastMessageAt)
                    .FirstOrDefault();
                // Written before the early return, so the badge also drops to 0 when nothing is
                // unread.
                UnreadMessages = channels.Sum(x => x.UnreadCount);
                if (unreadChannel is null)
                {
                    // Returning inside try still runs the outer finally, which clears
                    // _loadingNotice.
                    return;
                }

                var recent = await Api.GetAsync<List<ChatMessageDto>>(
                    $"api/v1/chat/channels/{unreadChannel.Id}/messages?limit=1");
                // The request asks for one message; an empty list gives null and no popup.
                var latest = recent.LastOrDefault();
                // Skips own messages and anything already shown; for example, with _lastNoticeId
                // 40 a message 41 from someone else is shown once, and the next poll stops here
                // because 41 <= 41.
                if (!Session.IsLoggedIn || Session.Operator?.Id != meId || latest is null || latest.SenderId == meId
                    || latest.Id <= _lastNoticeId)
                {
                    return;
                }

                _lastNoticeId = latest.Id;
                _noticeChannel = unreadChannel;
                ChatNoticeTitle = $"{latest.SenderName} · {unreadChannel.Name}";
                // A null body shows the attachment text instead.
                ChatNoticeBody = latest.Body ?? "Nuovo allegato";
                ShowChatNotice = true;
            }
            catch (ApiException)
            {
                // Le notifiche non bloccano il lavoro: prossimo ciclo o evento realtime.
            }
        }
        finally
        {
            _loadingNotice = false;
        }
    }

    private void RefreshStatus()
    {
        // Site name and, only when known, the server version make up the Online text; Offline
        // appends the session's connection message.
        StatusText = Session.Connection switch
        {
            ConnectionState.Online => "Collegato · " + Session.SiteName +
                                      (Session.ServerVersion is null ? "" : " · server " + Session.ServerVersion),
            ConnectionState.Offline => "Server non raggiungibile — " + Session.ConnectionMessage,
            ConnectionState.Pending => "Postazione in attesa di approvazione",
            ConnectionState.Revoked => "Postazione revocata",
            ConnectionState.Unpaired => "Postazione non abbinata",
            _ => "Avvio…"
        };

        // Revoked and Unpaired share the fallback colour with unknown states.
        StatusBrush = Session.Connection switch
        {
            ConnectionState.Online => "#FF46C275",
            ConnectionState.Offline => "#FFE5533D",
            ConnectionState.Pending => "#FFF0A73B",
            _ => "#FFA7A9AE"
        };

        // Empty when no operator is logged in; otherwise the display name plus the generic label
        // of the role.
        OperatorText = Session.Operator is null
            ? ""
            : Session.Operator.DisplayName + " · " + Labels.Generic(Session.Operator.Role);
    }

    public void OnClosing()
    {
        // Stops the label and realtime services and the clock when the window closes.
        App.AutomaticLabels.Stop();
        App.Realtime.Stop();
        _clock.Stop();
    }

    /// <summary>
    /// Returns true only when an install was started; false lets the caller close normally. The
    /// install task is not awaited, so the method returns right away.
    /// </summary>
    public bool OfferInstallOnClose()
    {
        var version = App.Updates.ReadyVersion;
        if (version is null || App.Updates.BusyReasons().Count > 0)
        {
            return false;
        }

        if (!Dialogs.Confirm($"È pronta la versione {version} di BELVINEX, rinviata finora. Installarla adesso che stai chiudendo? Il programma si chiude e si riapre aggiornato.\n\nNo = chiudi senza aggiornare (verrà riproposto alla prossima apertura).",
                "Aggiornamento in attesa"))
        {
            return false;
        }

        _ = App.Updates.InstallNowAsync();
        return true;
    }

    /// <summary>
    /// Master menu list in display order: key, title, icon glyph, view model type, optional
    /// required permission and simplified flag. The keys "catalogo-fornitori", "sito-admin",
    /// "listini" and "aggiornamenti" get extra rules in RebuildMenu and GoTo, on top of any
    /// Required permission.
    /// </summary>
    private static readonly IReadOnlyList<NavItem> AllItems = new[]
    {
        new NavItem("dashboard", "Dashboard", "\uE80F", typeof(DashboardViewModel), InSimplified: true),
        new NavItem("preferenze", "Le mie tabelle", "\uE713", typeof(TablePreferencesViewModel), InSimplified: true),
        new NavItem("vendite", "Vendite", "\uE7BF", typeof(SalesViewModel), Permission.SalesCreate, InSimplified: true),
        new NavItem("riparazioni", "Riparazioni", "\uE90F", typeof(RepairsViewModel), InSimplified: true),
        new NavItem("magazzino", "Magazzino", "\uE7B8", typeof(ProductsViewModel), Permission.ProductsEdit, InSimplified: true),
        new NavItem("aggiornamenti", "Aggiornamenti PC", "\uE895", typeof(UpdatesViewModel), Permission.SettingsEdit, InSimplified: false),
        new NavItem("listini", "Listini e maggiorazioni", "\uE8EC", typeof(PriceBatchesViewModel), Permission.PricesEdit, InSimplified: false),
        new NavItem("catalogo-fornitori", "Catalogo fornitori", "\uE7B8", typeof(SupplierCatalogViewModel), InSimplified: true),
        new NavItem("sito-admin", "Sito e quotatori", "\uE713", typeof(SiteAdminViewModel), InSimplified: true),
        new NavItem("clienti", "Clienti", "\uE716", typeof(CustomersViewModel), InSimplified: true),
        new NavItem("fornitori", "Fornitori", "\uE7EF", typeof(SuppliersViewModel), InSimplified: false),
        new NavItem("gestori", "Gestori telefonici", "\uE8EA", typeof(TelecomViewModel), InSimplified: true),
        new NavItem("portali", "Portali e attivazioni", "\uE8EA", typeof(ConnectorsViewModel), Permission.TelecomEdit, InSimplified: false),
        new NavItem("energia", "Energia e gas", "\uE945", typeof(EnergyViewModel), InSimplified: false),
        new NavItem("ricariche", "Ricariche Kolme", "\uE717", typeof(RechargesViewModel), Permission.SalesCreate, InSimplified: true),
        new NavItem("business", "Vodafone Business", "\uE8EA", typeof(VodafoneBusinessViewModel), Permission.TelecomEdit, InSimplified: false),
        new NavItem("cassa", "Cassa", "\uE8C7", typeof(CashViewModel), Permission.CashClosure, InSimplified: true),
        new NavItem("chat", "Chat interna", "\uE8BD", typeof(ChatViewModel), Permission.ChatUse, InSimplified: true),
        new NavItem("amministrazione", "Amministrazione", "\uE821", typeof(AdminViewModel), Permission.AdminArea, InSimplified: false),
        new NavItem("importazione", "Importazione Danea", "\uE8B5", typeof(ImportViewModel), Permission.ImportRun, InSimplified: false),
        new NavItem("impostazioni", "Impostazioni", "\uE713", typeof(SettingsViewModel), Permission.SettingsEdit, InSimplified: false),
        new NavItem("tesoreria", "Tesoreria e conti", "\uE8C7", typeof(TreasuryViewModel), Permission.AdminArea, InSimplified: false),
        new NavItem("analisi", "Analisi operative", "\uE9D9", typeof(StatisticsViewModel), Permission.ReportsView, InSimplified: false),
        new NavItem("report", "Report e statistiche", "\uE9D2", typeof(ReportsViewModel), Permission.ReportsView, InSimplified: true),
        new NavItem("trasporti", "Trasporti fra sedi", "\uE806", typeof(TransportsViewModel), InSimplified: true),
        new NavItem("diagnostica", "Diagnostica", "\uE9D9", typeof(DiagnosticsViewModel), Permission.DiagnosticsView, InSimplified: false),
        new NavItem("stampe", "Coda di stampa", "\uE749", typeof(PrintQueueViewModel), Permission.PrintManage, InSimplified: true)
    };
}
