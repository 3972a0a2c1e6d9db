/*
 * Drives the server-managed updates screen: RefreshAsync fetches a single overview from the
 * updates API, and OnOverviewChanged spreads it into the release, device, rollout and event
 * collections and restores the user's selections. Commands import signed releases from local files
 * or from a feed URL. They also assign a release to one device, progressively from a pilot
 * terminal or to all terminals, and advance, stop, defer or cancel assignments. Most commands post
 * to the API inside RunAsync and then refresh, so the screen always reflects the server's answer.
 * Computed flags such as CanAssign depend on the selections and are re-announced from the
 * selection change hooks.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Client.ViewModels;

/// <summary>
/// Aggiornamenti gestiti dal server: importazione delle release firmate,
/// assegnazione (singola, per dispositivo, pilota, tutti) e storico.
/// </summary>
public sealed partial class UpdatesViewModel : ViewModelBase, INavigationAware
{
    /// <summary>
    /// The per-terminal view model shares the same AppServices, so both views talk to the same API
    /// and session.
    /// </summary>
    public UpdatesViewModel(AppServices app) : base(app)
    {
        // Assegnazione per postazione (vista precedente, mantenuta nello stesso riquadro).
        Legacy = new ManagedUpdatesViewModel(app);
    }

    public ManagedUpdatesViewModel Legacy { get; }

    public void OnNavigatedTo()
    {
        // Not awaited, so navigation returns at once; the overview load and the legacy list load
        // run side by side.
        _ = InitializeAsync();       // stato dati
        Legacy.OnNavigatedTo();      // elenco delle postazioni dei nodi
    }

    public ObservableCollection<UpdateReleaseDto> Releases { get; } = new();
    public ObservableCollection<DeviceRow> Devices { get; } = new();
    public ObservableCollection<UpdateRolloutDto> Rollouts { get; } = new();
    public ObservableCollection<UpdateEventDto> Events { get; } = new();

    /// <summary>
    /// Assigning this triggers OnOverviewChanged, which rebuilds every collection, so any API call
    /// that returns an overview can simply set it.
    /// </summary>
    [ObservableProperty] private UpdateOverviewDto? _overview;
    [ObservableProperty] private UpdateReleaseDto? _selectedRelease;
    [ObservableProperty] private DeviceRow? _selectedDevice;
    [ObservableProperty] private UpdateRolloutDto? _selectedRollout;
    /// <summary>
    /// Set only by OnOverviewChanged; once true, InitializeAsync skips the fetch and only the
    /// Refresh command reloads.
    /// </summary>
    [ObservableProperty] private bool _loaded;
    [ObservableProperty] private string _feedUrl = "";
    [ObservableProperty] private string _feedToken = "";

    public bool IsAdmin => Session.IsAdmin;
    /// <summary>
    /// Empty until the first overview arrives; the line is rebuilt only when OnOverviewChanged
    /// raises the change for it.
    /// </summary>
    public string HeaderText => Overview is null ? ""
        : $"Server {Overview.ServerVersion} · schema dati v{Overview.SchemaVersion} · " +
          $"servizio Updater sull'HP: {Overview.UpdaterServiceStatus} · " +
          $"chiavi fidate: {string.Join(", ", Overview.TrustedKeyIds)}";
    /// <summary>
    /// All three conditions must hold: a release with Status "verified" but CompatibleWithServer
    /// false still disables assignment.
    /// </summary>
    public bool CanAssign => SelectedRelease is { Verified: true, Status: "verified", CompatibleWithServer: true };
    /// <summary>
    /// Advancing is offered only for progressive rollouts whose pilot reported success, i.e. state
    /// "pilot_ok".
    /// </summary>
    public bool CanAdvance => SelectedRollout is { Mode: "progressive", State: "pilot_ok" };
    public bool CanStop => SelectedRollout is { State: "pilot" or "pilot_ok" or "rolling" };
    /// <summary>
    /// True only when the device has a current target whose state UpdateStates.IsFinal does not
    /// treat as finished; this enables defer and cancel.
    /// </summary>
    public bool DeviceHasActive => SelectedDevice?.Current is { } t && !UpdateStates.IsFinal(t.State);
    public string ThisVersion => AppInfo.Version;

    /// <summary>
    /// Non-admins never load, and a second navigation does not reload already shown data.
    /// </summary>
    public Task InitializeAsync()
        => IsAdmin && !Loaded ? RefreshAsync() : Task.CompletedTask;

    [RelayCommand]
    private Task Refresh() => RefreshAsync();

    private Task RefreshAsync() => RunAsync(async () =>
    {
        Overview = await Api.GetAsync<UpdateOverviewDto>("api/v1/updates");
    }, null, true);

    [RelayCommand]
    private async Task ImportFromFiles()
    {
        string? manifestPath = Dialogs.OpenFile("Manifest di release (release.json)|*.json",
            "Scegli il manifest firmato (release.json)");
        if (manifestPath is null) return;

        // The manifest is parsed locally first so an unreadable file is rejected without any
        // network call.
        ReleaseManifest? manifest = ReleaseSigning.Parse(File.ReadAllText(manifestPath));
        if (manifest is null) { Notifier.Warning("Il file scelto non è un manifest di release leggibile."); return; }

        // Verifica preliminare sulla postazione: inutile caricare 2,4 MB di pacchetto
        // per poi sentirsi dire che il manifest era già respinto.
        ReleaseSigning.VerifyResult pre = ReleaseSigning.Verify(manifest, ReleaseSigning.TrustedKeys(AppContext.BaseDirectory));
        if (!pre.Ok) { Notifier.Warning("Manifest rifiutato già sulla postazione: " + pre.Error); return; }

        // Looks for the package next to the manifest under the name the manifest declares; the
        // file dialog is shown only when that file is missing.
        string? msiPath = Path.Combine(Path.GetDirectoryName(manifestPath)!, manifest.Package.FileName);
        if (!File.Exists(msiPath))
            msiPath = Dialogs.OpenFile($"Pacchetto {manifest.Package.FileName}|{manifest.Package.FileName}|Installer MSI|*.msi",
                "Scegli il pacchetto MSI della release");
        if (msiPath is null) return;
        // Compares the chosen file's length with the signed SizeBytes; e.g. a declared 2400000
        // bytes against a 2399999-byte file stops here before upload.
        if (new FileInfo(msiPath).Length != manifest.Package.SizeBytes)
        {
            Notifier.Warning($"Il pacchetto scelto ha dimensione diversa da quella firmata ({manifest.Package.SizeBytes} byte).");
            return;
        }

        await RunAsync(async () =>
        {
            // Both streams are opened only inside RunAsync and disposed by await using after the
            // multipart post completes.
            await using FileStream manifestStream = File.OpenRead(manifestPath);
            await using FileStream msiStream = File.OpenRead(msiPath);
            var release = await Api.PostMultipartAsync<UpdateReleaseDto>("api/v1/updates/releases/import",
            [
                ("manifest", "release.json", (Stream)manifestStream, "application/json"),
                ("package", manifest.Package.FileName, (Stream)msiStream, "application/octet-stream")
            ]);
            Notifier.Success($"Release {release.Version} importata e verificata sul server (chiave {release.KeyId}).");
            await RefreshAsync();
        });
    }

    [RelayCommand]
    private async Task ImportFromFeed()
    {
        string? url = Dialogs.Prompt("Scarica dal feed", "Indirizzo https del manifest (release.json) pubblicato dal manutentore:",
            string.IsNullOrWhiteSpace(FeedUrl) ? "https://" : FeedUrl.TrimEnd('/') + "/release.json");
        if (string.IsNullOrWhiteSpace(url)) return;
        await RunAsync(async () =>
        {
            var r = await Api.PostAsync<UpdateReleaseDto>("api/v1/updates/releases/import-url",
                new UpdateImportRequest(null, url.Trim()));
            Notifier.Success($"Release {r.Version} scaricata e verificata sul server.");
            await RefreshAsync();
        });
    }

    [RelayCommand]
    private Task SaveFeed() => RunAsync(async () =>
    {
        // The server answers with a full overview, which replaces the current one instead of a
        // separate refresh.
        Overview = await Api.PutAsync<UpdateOverviewDto>("api/v1/updates/feed",
            new UpdateFeedSettingsRequest(FeedUrl, FeedToken.Length == 0 ? null : FeedToken));
    }, "Feed salvato.");

    [RelayCommand]
    private async Task WithdrawRelease()
    {
        if (SelectedRelease is null || !Dialogs.Confirm(
                $"Ritirare la release {SelectedRelease.Version}? Le assegnazioni non ancora installate vengono annullate.",
                "Ritira release")) return;
        await RunAsync(async () =>
        {
            // SelectedRelease is read again when the lambda runs, not captured at confirmation
            // time.
            await Api.PostAsync($"api/v1/updates/releases/{SelectedRelease.Version}/withdraw", new { });
            await RefreshAsync();
        }, "Release ritirata.");
    }

    [RelayCommand]
    private async Task UpdateSelectedDevice()
    {
        if (SelectedRelease is null || SelectedDevice is null) { Notifier.Warning("Scegli una release e un dispositivo."); return; }
        bool isServer = SelectedDevice.Kind == "server";
        string target = isServer ? "il server (HP)" : $"la postazione «{SelectedDevice.Name}»";
        if (!Dialogs.Confirm($"Assegnare la release {SelectedRelease.Version} a {target}?\n\n" +
                (isServer
                    ? "Il server farà un backup, attenderà che non ci siano operazioni in corso e si riavvierà aggiornato: le postazioni perderanno il collegamento per qualche minuto."
                    : "La postazione scarica e verifica il pacchetto; installa quando non ha operazioni in corso, chiedendo conferma all'operatore se presente."),
                "Aggiorna")) return;
        await RunAsync(async () =>
        {
            // "single" mode: a terminal is addressed by its TerminalId, while the server is
            // addressed by a null id plus IncludeServer true.
            await Api.PostAsync<UpdateRolloutDto>("api/v1/updates/assign", new UpdateAssignRequest(
                SelectedRelease.Version, "single",
                isServer ? null : SelectedDevice.TerminalId, null, IncludeServer: isServer));
            await RefreshAsync();
        }, "Assegnazione registrata: il dispositivo la riceve al prossimo controllo (entro 5 minuti).");
    }

    [RelayCommand]
    private async Task StartProgressive()
    {
        if (SelectedRelease is null) { Notifier.Warning("Scegli una release."); return; }
        if (SelectedDevice is null || SelectedDevice.Kind != "terminal")
        {
            Notifier.Warning("Scegli la postazione pilota nell'elenco dei dispositivi.");
            return;
        }
        if (!Dialogs.Confirm($"Distribuzione graduale della {SelectedRelease.Version}: prima la postazione " +
                             $"pilota «{SelectedDevice.Name}»; le altre (e il server, se vorrai) solo dopo la tua " +
                             "conferma a pilota aggiornata.", "Distribuzione graduale")) return;
        await RunAsync(async () =>
        {
            // The pilot's TerminalId goes in the fourth argument and the server is excluded; it
            // can be added later through AdvanceRollout.
            await Api.PostAsync<UpdateRolloutDto>("api/v1/updates/assign", new UpdateAssignRequest(
                SelectedRelease.Version, "progressive", null, SelectedDevice.TerminalId, false));
            await RefreshAsync();
        }, "Distribuzione graduale avviata sulla postazione pilota.");
    }

    [RelayCommand]
    private async Task AssignAll()
    {
        if (SelectedRelease is null) { Notifier.Warning("Scegli una release."); return; }
        // The answer only chooses whether the server is included; the assignment to terminals is
        // posted either way.
        bool includeServer = Dialogs.Confirm(
            $"Distribuire la {SelectedRelease.Version} a TUTTE le postazioni approvate adesso?\n\n" +
            "Sì = anche il server · No = solo le postazioni", "Distribuisci a tutte");
        await RunAsync(async () =>
        {
            await Api.PostAsync<UpdateRolloutDto>("api/v1/updates/assign", new UpdateAssignRequest(
                SelectedRelease.Version, "all", null, null, IncludeServer: includeServer));
            await RefreshAsync();
        }, "Release assegnata a tutte le postazioni.");
    }

    [RelayCommand]
    private async Task AdvanceRollout()
    {
        if (SelectedRollout is null) return;
        bool includeServer = Dialogs.Confirm(
            $"Pilota aggiornata con la {SelectedRollout.ReleaseVersion}. Proseguire con le altre postazioni?\n\n" +
            "Sì = anche il server · No = solo le postazioni", "Prosegui distribuzione");
        await RunAsync(async () =>
        {
            await Api.PostAsync<UpdateRolloutDto>(
                $"api/v1/updates/rollouts/{SelectedRollout.Id}/advance?includeServer={includeServer.ToString().ToLowerInvariant()}", new { });
            await RefreshAsync();
        }, "Distribuzione proseguita.");
    }

    [RelayCommand]
    private async Task StopRollout()
    {
        if (SelectedRollout is null || !Dialogs.Confirm("Interrompere la distribuzione? Le assegnazioni non ancora installate vengono annullate.", "Interrompi")) return;
        await RunAsync(async () =>
        {
            await Api.PostAsync($"api/v1/updates/rollouts/{SelectedRollout.Id}/stop", new { });
            await RefreshAsync();
        }, "Distribuzione interrotta.");
    }

    [RelayCommand]
    private async Task DeferDevice()
    {
        if (SelectedDevice?.Current is null) return;
        await RunAsync(async () =>
        {
            // The sixty minutes here match the one-hour wording of the success message.
            await Api.PostAsync($"api/v1/updates/targets/{SelectedDevice.Current.Id}/defer?minutes=60", new { });
            await RefreshAsync();
        }, "Rinviato di un'ora.");
    }

    [RelayCommand]
    private async Task CancelDevice()
    {
        if (SelectedDevice?.Current is null) return;
        if (!Dialogs.Confirm($"Annullare l'aggiornamento assegnato a «{SelectedDevice.Name}»?", "Annulla")) return;
        await RunAsync(async () =>
        {
            await Api.PostAsync($"api/v1/updates/targets/{SelectedDevice.Current.Id}/cancel", new { });
            await RefreshAsync();
        }, "Assegnazione annullata.");
    }

    [RelayCommand]
    private Task ServerCheckNow() => RunAsync(async () =>
    {
        // The response is read into the private ServerCheck record, which keeps only its Result
        // field.
        var r = await Api.PostAsync<ServerCheck>("api/v1/updates/server/check", new { });
        // A null Result means nothing is assigned to the server.
        Notifier.Info(r.Result is null ? "Nessun aggiornamento assegnato al server." : $"Server: {UpdateStates.Label(r.Result)}");
        await RefreshAsync();
    });

    /// <summary>
    /// Deserialization shape for the server check reply; a null Result is shown as nothing
    /// assigned.
    /// </summary>
    private sealed record ServerCheck(string? Result);

    partial void OnOverviewChanged(UpdateOverviewDto? value)
    {
        // HeaderText is computed from Overview, so its change must be raised by hand.
        OnPropertyChanged(nameof(HeaderText));
        // A null overview clears every list, since each source falls back to an empty array.
        Replace(Releases, value?.Releases ?? Array.Empty<UpdateReleaseDto>());
        Replace(Devices, (value?.Devices ?? Array.Empty<UpdateDeviceDto>()).Select(d => new DeviceRow(d)));
        Replace(Rollouts, value?.Rollouts ?? Array.Empty<UpdateRolloutDto>());
        Replace(Events, value?.Events ?? Array.Empty<UpdateEventDto>());
        // The feed URL is overwritten from the server on each refresh, while FeedToken is left as
        // the user typed it.
        FeedUrl = value?.FeedUrl ?? "";
        // The right side reads the old SelectedRelease before the assignment, so the same version
        // stays selected across refreshes; if it disappeared, the first verified release is chosen
        // instead.
        SelectedRelease = Releases.FirstOrDefault(r => r.Version == SelectedRelease?.Version) ?? Releases.FirstOrDefault(r => r.Status == "verified");
        // Devices are matched on Kind and TerminalId with no fallback, so a device missing from
        // the new list leaves the selection null.
        SelectedDevice = Devices.FirstOrDefault(d => d.Kind == SelectedDevice?.Kind && d.TerminalId == SelectedDevice?.TerminalId);
        // Keeps the same rollout by Id, otherwise selects the first one, or null when there are
        // none.
        SelectedRollout = Rollouts.FirstOrDefault(r => r.Id == SelectedRollout?.Id) ?? Rollouts.FirstOrDefault();
        Loaded = true;
    }

    /// <summary>
    /// CanAssign depends only on SelectedRelease, so this hook keeps the assign buttons in step.
    /// </summary>
    partial void OnSelectedReleaseChanged(UpdateReleaseDto? value) => OnPropertyChanged(nameof(CanAssign));

    partial void OnSelectedDeviceChanged(DeviceRow? value) => OnPropertyChanged(nameof(DeviceHasActive));

    /// <summary>
    /// Both rollout actions depend on the selected rollout, so both flags are re-announced.
    /// </summary>
    partial void OnSelectedRolloutChanged(UpdateRolloutDto? value) { OnPropertyChanged(nameof(CanAdvance)); OnPropertyChanged(nameof(CanStop)); }

    /// <summary>Riga dell'elenco dispositivi, già arricchita con la versione installata e lo stato.</summary>
    public sealed class DeviceRow
    {
        /// <summary>
        /// Flattens the device DTO into display-ready strings once, so the list binds to plain
        /// properties.
        /// </summary>
        public DeviceRow(UpdateDeviceDto d)
        {
            Kind = d.Kind;
            TerminalId = d.TerminalId;
            Name = d.Name;
            SiteCode = d.SiteCode;
            Online = d.Online;
            OnlineText = d.Online ? "in linea" : "non in linea";
            LastSeenAt = d.LastSeenAt;
            // A device with no reported version shows a dash instead of an empty cell.
            InstalledVersion = d.InstalledVersion ?? "—";
            Current = d.Current;
            // Empty strings, not null, are used when nothing is assigned, so the bound text cells
            // simply show nothing.
            AssignedVersion = d.Current?.ReleaseVersion ?? "";
            // The progress percentage is appended only while downloading; e.g. Progress 40 gives
            // the state label followed by " 40 %".
            StateText = d.Current is null ? "" : UpdateStates.Label(d.Current.State) + (d.Current.State == "downloading" ? $" {d.Current.Progress} %" : "");
            // An error takes precedence over the informational message when both are present.
            Detail = d.Current?.Error ?? d.Current?.Message ?? "";
            UpdatedAt = d.Current?.UpdatedAt ?? "";
        }

        public string Kind { get; }
        public long? TerminalId { get; }
        public string Name { get; }
        public string SiteCode { get; }
        public bool Online { get; }
        public string OnlineText { get; }
        public string LastSeenAt { get; }
        public string InstalledVersion { get; }
        /// <summary>
        /// Kept as the raw target DTO because defer and cancel need its Id and DeviceHasActive
        /// needs its State.
        /// </summary>
        public UpdateTargetDto? Current { get; }
        public string AssignedVersion { get; }
        public string StateText { get; }
        public string Detail { get; }
        public string UpdatedAt { get; }
    }
}
