using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace BelviNex.Client.ViewModels;

public sealed partial class StartupViewModel : ViewModelBase
{
    private CancellationTokenSource? _discovery;
    private bool _completed;
    private readonly DispatcherTimer _poll = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };

    public StartupViewModel(AppServices app)
        : base(app)
    {
        // TerminalName falls back to the machine name when the setting is blank. ServerUrl may
        // stay empty, which triggers discovery in Start.
        ServerUrl = app.Settings.Machine.ServerUrl;
        TerminalName = string.IsNullOrWhiteSpace(app.Settings.Machine.TerminalName)
            ? Environment.MachineName
            : app.Settings.Machine.TerminalName;

        // Fires every 5 seconds while the timer runs. Exceptions from PollAsync are not caught
        // here.
        _poll.Tick += async (_, _) => await PollAsync();
    }

    public event EventHandler? Completed;

    [ObservableProperty]
    private Mode currentMode;

    [ObservableProperty]
    private string? message;

    [ObservableProperty]
    public partial string ServerUrl { get; set; } = "";

    [ObservableProperty]
    public partial string TerminalName { get; set; } = "";

    [ObservableProperty]
    private string? pairingCode;

    [ObservableProperty]
    private bool searching;

    [ObservableProperty]
    private string? discoveryStatus;

    /// <summary>
    /// Server trovati nella rete.
    /// </summary>
    public ObservableCollection<string> FoundServers { get; } = new();

    /// <summary>
    /// Passo dell'accoppiamento.
    /// </summary>
    public enum Mode
    {
        Pairing,
        WaitingApproval,
        Revoked,
        Offline
    }

    /// <summary>
    /// Passo corrente è quello dell'accoppiamento.
    /// </summary>
    public bool IsPairing => CurrentMode == Mode.Pairing;

    /// <summary>
    /// Passo corrente è quello dell'attesa di approvazione.
    /// </summary>
    public bool IsWaiting => CurrentMode == Mode.WaitingApproval;

    /// <summary>
    /// Passo corrente è quello della postazione revocata.
    /// </summary>
    public bool IsRevoked => CurrentMode == Mode.Revoked;

    /// <summary>
    /// Passo corrente è quello senza collegamento al server.
    /// </summary>
    public bool IsOffline => CurrentMode == Mode.Offline;

    /// <summary>
    /// Identificativo della macchina di questa postazione.
    /// </summary>
    public string MachineId => App.Settings.Machine.MachineId;

    /// <summary>
    /// Passo corrente è cambiato.
    /// </summary>
    partial void OnCurrentModeChanged(Mode value)
    {
        OnPropertyChanged(nameof(IsPairing));
        OnPropertyChanged(nameof(IsWaiting));
        OnPropertyChanged(nameof(IsRevoked));
        OnPropertyChanged(nameof(IsOffline));
        // Polling runs only while waiting for approval or while offline. Every other step stops
        // the timer, so no tick can switch away from a step the user is on.
        if (value == Mode.WaitingApproval || value == Mode.Offline)
        {
            _poll.Start();
        }
        else
        {
            _poll.Stop();
        }
    }

    /// <summary>
    /// Mostra il passo indicato con il suo messaggio iniziale.
    /// </summary>
    /// <param name="mode">
    /// Passo da mostrare.
    /// </param>
    /// <param name="message">
    /// Messaggio iniziale del riquadro.
    /// </param>
    public void Start(Mode mode, string message)
    {
        _completed = false;
        Message = message;
        CurrentMode = mode;

        // The automatic search starts only when no server address is saved. A saved address is
        // shown as it is.
        if (mode == Mode.Pairing && string.IsNullOrWhiteSpace(ServerUrl))
        {
            _ = DiscoverAsync();
        }
    }

    /// <summary>
    /// Cerca il server nella rete e riempie l'elenco degli indirizzi trovati.
    /// </summary>
    [RelayCommand]
    private async Task Discover()
    {
        await DiscoverAsync();
    }

    /// <summary>
    /// Avvia la ricerca del server e ne elenca gli indirizzi trovati.
    /// </summary>
    private async Task DiscoverAsync()
    {
        // Cancels any search still running, so only the newest one fills the list.
        _discovery?.Cancel();
        // A 20-second limit ends the search as cancelled, which shows "Ricerca interrotta" rather
        // than an empty result.
        _discovery = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        Searching = true;
        DiscoveryStatus = "Ricerca del server BELVINEX nella rete del negozio…";

        try
        {
            IReadOnlyList<string> found = await ServerDiscovery.DiscoverAsync(
                App.Settings.Machine.KnownServers,
                _discovery.Token);

            Replace(FoundServers, found);

            DiscoveryStatus = found.Count == 0
                ? "Nessun server trovato: inserisci l'indirizzo manualmente (es. http://server-negozio.example:8788)."
                : $"Trovati {found.Count} server.";

            // The box is filled only when exactly one server answers and nothing was typed.
            // Otherwise the user chooses.
            if (found.Count == 1 && string.IsNullOrWhiteSpace(ServerUrl))
            {
                ServerUrl = found[0];
            }
        }
        catch (OperationCanceledException)
        {
            DiscoveryStatus = "Ricerca interrotta.";
        }
        finally
        {
            Searching = false;
        }
    }

    /// <summary>
    /// Indirizzo del server trovato sostituisce la casella.
    /// </summary>
    /// <param name="url">
    /// Indirizzo scelto.
    /// </param>
    [RelayCommand]
    private void UseServer(string url)
    {
        ServerUrl = url;
    }

    /// <summary>
    /// Avvia la richiesta di accoppiamento.
    /// </summary>
    [RelayCommand]
    private async Task Pair()
    {
        // The trimmed and completed address is used only for this request. The box keeps what was
        // typed.
        string url = ServerUrl.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            Error = "Indica l'indirizzo del server.";
            return;
        }

        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            url = "http://" + url;
        }

        // La porta predefinita del servizio e' la 8788: un indirizzo scritto
        // senza porta la aggiunge da solo.
        if (!url.Contains(':', StringComparison.Ordinal) || url.LastIndexOf(':') < 6)
        {
            url = url.TrimEnd('/') + ":" + ServerDiscovery.DefaultPort.ToString();
        }

        if (string.IsNullOrWhiteSpace(TerminalName))
        {
            Error = "Indica un nome per questa postazione (es. Cassa Centro).";
            return;
        }

        // Si verifica subito che l'indirizzo risponda, cosi' un errore di
        // battitura si vede qui e non al termine dell'attesa.
        if (!await ServerDiscovery.ProbeAsync(url, CancellationToken.None))
        {
            Error = "Nessun server BELVINEX risponde a " + url +
                ". Verifica che l'HP sia acceso e che il servizio sia avviato.";
            return;
        }

        await RunAsync(
            async () =>
            {
                var response = await Session.RequestPairingAsync(url, TerminalName);

                PairingCode = response.PairingCode;
                Message = response.Message;

                // An already approved terminal completes at once without entering the waiting step
                // or polling.
                if (response.Status == "approved")
                {
                    Completed?.Invoke(this, EventArgs.Empty);
                    return;
                }

                CurrentMode = Mode.WaitingApproval;
            },
            null,
            false);
    }

    /// <summary>
    /// Riprova il collegamento al server.
    /// </summary>
    [RelayCommand]
    private async Task Retry()
    {
        await PollAsync();
    }

    /// <summary>
    /// Torna all'accoppiamento.
    /// </summary>
    [RelayCommand]
    private void StartOver()
    {
        // Clears the old code before returning to pairing, so it is not shown with the new
        // request.
        _poll.Stop();
        PairingCode = null;
        CurrentMode = Mode.Pairing;
        Message = null;
    }

    /// <summary>
    /// Sonda il server per vedere se la postazione e' stata approvata nel frattempo.
    /// </summary>
    private async Task PollAsync()
    {
        PairingStatusResponse? status = await Session.RefreshTerminalStatusAsync();

        // Once online, polling stops before Completed is raised, and a poll still pending does not
        // raise it again.
        if (Session.Connection == ConnectionState.Online)
        {
            _poll.Stop();
            if (_completed)
            {
                return;
            }

            _completed = true;
            Completed?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (Session.Connection == ConnectionState.Revoked)
        {
            CurrentMode = Mode.Revoked;
            Message = status?.Message;
            return;
        }

        if (Session.Connection == ConnectionState.Pending)
        {
            CurrentMode = Mode.WaitingApproval;
            Message = status?.Message;
            return;
        }

        // Switches only when not already pairing, so a message or code the user is reading is not
        // replaced on every tick.
        if (Session.Connection == ConnectionState.Unpaired &&
            CurrentMode != Mode.Pairing)
        {
            CurrentMode = Mode.Pairing;
            Message = Session.ConnectionMessage;
        }

        // Offline keeps the current step and timer. Only the message is updated until a poll
        // succeeds.
        if (Session.Connection == ConnectionState.Offline)
        {
            Message = Session.ConnectionMessage;
        }
    }
}
