/*
 * Holds the operator session and the terminal's connection state as observable properties for the
 * UI. Terminal pairing and status calls write into the machine settings. Login and restore both
 * pass the server's LoginResponse through Apply, which sets the token, the operator, the
 * permissions and the server-version check. Logout, and the realtime service through MarkOffline
 * and MarkOnline, change the same state. The SessionExpired, LoggedIn and LoggedOut events tell
 * the rest of the client when the session changes.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Client.Converters;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.Infrastructure;

public sealed partial class SessionService : ObservableObject
{
    private readonly ApiClient _api;
    private readonly ClientSettings _settings;

    [ObservableProperty] private ConnectionState connection;
    [ObservableProperty] private string connectionMessage = "Non collegato";
    [ObservableProperty] private OperatorDto? @operator;
    public HashSet<Permission> Permissions { get; private set; } = new();
    [ObservableProperty] private string siteCode = "colli-aminei";
    [ObservableProperty] private bool serverTooOld;
    [ObservableProperty] private string? serverVersion;
    [ObservableProperty] private bool mustChangePin;
    [ObservableProperty] private bool simplified;
    [ObservableProperty] private IReadOnlyList<SiteDto> sites = Array.Empty<SiteDto>();

    public SessionService(ApiClient api, ClientSettings settings)
    {
        _api = api;
        _settings = settings;
        // A rejected request raises SessionExpired only while an operator is signed in, and it is
        // raised on the UI dispatcher.
        _api.Unauthorized += (_, _) =>
        {
            if (Operator is not null)
            {
                Application.Current?.Dispatcher.BeginInvoke(new Action(() => SessionExpired?.Invoke(this, EventArgs.Empty)));
            }
        };
    }

    public bool IsLoggedIn => Operator is not null;
    public bool IsAdmin => Operator?.Role == "amministratore";
    /// <summary>
    /// If the site list has no entry for the current code, for example because the site fetch after
    /// login failed, the name comes from Labels.Generic.
    /// </summary>
    public string SiteName => Sites.FirstOrDefault(s => s.Code == SiteCode)?.Name ?? Labels.Generic(SiteCode);

    public event EventHandler? SessionExpired;
    public event EventHandler? LoggedIn;
    public event EventHandler? LoggedOut;

    public bool Can(Permission permission) => Permissions.Contains(permission);

    /// <summary>Refreshes the terminal-side connection state (does not need a session).</summary>
    public async Task<PairingStatusResponse?> RefreshTerminalStatusAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_settings.Machine.ServerUrl))
        {
            Connection = ConnectionState.Unpaired;
            ConnectionMessage = "Server non configurato";
            return null;
        }
        if (string.IsNullOrEmpty(_settings.Machine.TerminalToken))
        {
            Connection = ConnectionState.Unpaired;
            ConnectionMessage = "Postazione non abbinata";
            return null;
        }
        try
        {
            var status = await _api.GetAsync<PairingStatusResponse>("api/v1/pairing/status", ct);
            ServerVersion = status.ServerVersion;
            _settings.Machine.TerminalId = status.TerminalId;
            _settings.Machine.SiteCode = status.SiteCode;
            // Any status other than approved or pending is treated as revoked.
            Connection = status.Status switch
            {
                "approved" => ConnectionState.Online,
                "pending" => ConnectionState.Pending,
                _ => ConnectionState.Revoked
            };
            ConnectionMessage = status.Message ?? status.Status;
            return status;
        }
        catch (ApiException ex) when (ex.IsNetwork)
        {
            Connection = ConnectionState.Offline;
            ConnectionMessage = ex.Message;
            return null;
        }
        catch (ApiException ex) when (ex.IsUnauthorized || ex.IsForbidden)
        {
            Connection = ConnectionState.Unpaired;
            ConnectionMessage = ex.Message;
            return null;
        }
    }

    public async Task<PairingResponse> RequestPairingAsync(string serverUrl, string terminalName, CancellationToken ct = default)
    {
        _settings.Machine.ServerUrl = serverUrl.Trim();
        _settings.Machine.TerminalName = terminalName.Trim();
        // The old token is cleared before the request. If pairing fails, memory keeps the new URL
        // with no token, but nothing is saved, because SaveMachine runs only on success.
        _settings.Machine.TerminalToken = null;
        var response = await _api.PostAsync<PairingResponse>("api/v1/pairing/request", new PairingRequest(
            _settings.Machine.MachineId,
            terminalName.Trim(),
            AppInfo.Version,
            $"{Environment.OSVersion} / {Environment.MachineName}"), ct);
        _settings.Machine.TerminalToken = response.TerminalToken;
        _settings.Machine.TerminalId = response.TerminalId;
        _settings.Machine.SiteCode = response.SiteCode;
        // A server URL is added at the front of the known-servers list only once, so repeated
        // pairing does not create duplicates.
        if (!_settings.Machine.KnownServers.Contains(_settings.Machine.ServerUrl))
        {
            _settings.Machine.KnownServers.Insert(0, _settings.Machine.ServerUrl);
        }
        _settings.SaveMachine();
        // The status refresh after saving updates Connection to pending or online, following the
        // server's answer.
        await RefreshTerminalStatusAsync(ct);
        return response;
    }

    public async Task<LoginResponse> LoginAsync(string username, string pin, string siteCode, CancellationToken ct = default)
    {
        var login = await _api.PostAsync<LoginResponse>("api/v1/auth/login", new LoginRequest(username.Trim(), pin, siteCode), ct);
        Apply(login);
        _settings.User.LastUsername = username.Trim();
        _settings.SaveUser();
        try
        {
            // A failed site fetch is ignored and the previous site list is kept, so login still
            // succeeds.
            Sites = await _api.GetAsync<List<SiteDto>>("api/v1/sites", ct);
        }
        catch (ApiException)
        {
        }
        LoggedIn?.Invoke(this, EventArgs.Empty);
        return login;
    }

    public async Task<bool> RestoreAsync(CancellationToken ct = default)
    {
        // Without a stored token there is nothing to restore, so no request is made. Any API error
        // during restore gives false.
        if (string.IsNullOrEmpty(_api.SessionToken))
        {
            return false;
        }
        try
        {
            var login = await _api.GetAsync<LoginResponse>("api/v1/auth/me", ct);
            Apply(login);
            return true;
        }
        catch (ApiException)
        {
            return false;
        }
    }

    private void Apply(LoginResponse login)
    {
        // A response with no token, such as the one from auth/me, leaves the current token in
        // place.
        if (!string.IsNullOrEmpty(login.SessionToken))
        {
            _api.SessionToken = login.SessionToken;
        }
        Operator = login.Operator;
        SiteCode = login.SiteCode;
        MustChangePin = login.MustChangePin;
        ServerVersion = login.ServerVersion;
        // Permission names with no matching enum value are dropped rather than causing an error.
        Permissions = login.Permissions
            .Select(p => Enum.TryParse<Permission>(p, out var permission) ? permission : (Permission?)null)
            .Where(p => p.HasValue)
            .Select(p => p!.Value)
            .ToHashSet();
        Connection = ConnectionState.Online;
        // The check only applies when the version, with any -prerelease or +build suffix removed,
        // parses. For example "0.0.9-beta" becomes "0.0.9", which compares below "0.1.0", so the
        // flag is set. An unparsable version leaves it false.
        ServerTooOld = !string.IsNullOrEmpty(login.ServerVersion) &&
            Version.TryParse(login.ServerVersion!.Split('-')[0].Split('+')[0], out _) &&
            ReleaseSigning.Compare(login.ServerVersion, "0.1.0") < 0;
        ConnectionMessage = ServerTooOld
            ? $"Collegato a un server {login.ServerVersion} più vecchio del minimo richiesto ({"0.1.0"}): aggiornare prima il server"
            : "Collegato";
        // These are computed properties, so they must be announced by hand when the fields behind
        // them change.
        OnPropertyChanged(nameof(IsLoggedIn));
        OnPropertyChanged(nameof(IsAdmin));
        OnPropertyChanged(nameof(SiteName));
    }

    public async Task LogoutAsync()
    {
        // The server logout is best effort. Local sign-out always happens, even when the request
        // fails or there is no token.
        try
        {
            if (!string.IsNullOrEmpty(_api.SessionToken))
            {
                await _api.PostAsync("api/v1/auth/logout");
            }
        }
        catch (ApiException)
        {
        }
        _api.SessionToken = null;
        Operator = null;
        Permissions = new HashSet<Permission>();
        OnPropertyChanged(nameof(IsLoggedIn));
        OnPropertyChanged(nameof(IsAdmin));
        LoggedOut?.Invoke(this, EventArgs.Empty);
    }

    public void MarkOffline(string message)
    {
        Connection = ConnectionState.Offline;
        ConnectionMessage = message;
    }

    public void MarkOnline()
    {
        // Only an offline state is raised back to online, so Pending, Revoked and Unpaired are not
        // overwritten by a realtime reconnect.
        if (Connection == ConnectionState.Offline)
        {
            Connection = ConnectionState.Online;
            ConnectionMessage = "Collegato";
        }
    }
}
