/*
 * Drives the diagnostics screen, which shows server status and diagnostic events, the local log
 * files, a problem-report form and an update check. Each visit refreshes the terminal summary,
 * starts a server reload without waiting for it, relists the local log files and selects the first
 * one if nothing is selected. Selecting a log loads its text into the view. Report and
 * CheckUpdates each run through RunAsync, and their results land in bound properties.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

public sealed partial class DiagnosticsViewModel : ViewModelBase, INavigationAware
{
    [ObservableProperty] private ServerStatusDto? status;
    public ObservableCollection<DiagnosticEventDto> Events { get; } = [];
    public ObservableCollection<string> LocalLogs { get; } = [];
    public IReadOnlyList<string> Levels { get; } = ["info", "warn", "error"];
    /// <summary>
    /// The level is read only when LoadAsync builds the events query, together with a fixed limit
    /// of 300 events.
    /// </summary>
    [ObservableProperty] private string levelFilter = "warn";
    [ObservableProperty] private string problemText = "";
    [ObservableProperty] private string localLogText = "";
    [ObservableProperty] private string updateText = "";

    public DiagnosticsViewModel(AppServices app) : base(app) { }

    public string TerminalInfo =>
        $"Postazione «{App.Settings.Machine.TerminalName}» · id {App.Settings.Machine.TerminalId?.ToString() ?? "—"} · " +
        $"server {App.Settings.Machine.ServerUrl} · client {AppInfo.Version}";

    public void OnNavigatedTo()
    {
        // TerminalInfo is computed from settings and raises no change notice of its own, so it is
        // refreshed here to show settings changed since the last visit.
        OnPropertyChanged(nameof(TerminalInfo));
        // The discarded task lets the server load run in the background while the local log list
        // below is filled at once.
        _ = LoadAsync();
        Replace(LocalLogs, DiagnosticsService.LocalLogFiles());
        // A selection from an earlier visit is kept, even if its file is no longer listed; only a
        // null selection falls back to the first file, or stays null when none exist.
        if (SelectedLog is null)
        {
            SelectedLog = LocalLogs.FirstOrDefault();
        }
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    private async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            Status = await Api.GetAsync<ServerStatusDto>("api/v1/diagnostics/status");
            // Server status is fetched for everyone, but the event list only with the
            // DiagnosticsView permission; without it Events keeps whatever it held before.
            if (Can(Permission.DiagnosticsView))
            {
                Replace(Events, await Api.GetAsync<List<DiagnosticEventDto>>(
                    $"api/v1/diagnostics/events?limit=300&level={LevelFilter}"));
            }
        }, null, true);
    }

    [ObservableProperty] private string? selectedLog;

    partial void OnSelectedLogChanged(string? value)
    {
        if (value is null)
        {
            LocalLogText = "";
            return;
        }

        try
        {
            LocalLogText = File.ReadAllText(value);
            // For a 250,000-character file, the first 50,000 characters are dropped and the last
            // 200,000 are kept.
            if (LocalLogText.Length > 200_000)
            {
                LocalLogText = LocalLogText[^200_000..];
            }
        }
        catch (IOException ex)
        {
            // On a read failure the pane shows the error text instead of log content.
            LocalLogText = ex.Message;
        }
    }

    [RelayCommand]
    private async Task Report()
    {
        if (string.IsNullOrWhiteSpace(ProblemText))
        {
            Notifier.Warning("Descrivi il problema.");
            return;
        }

        await RunAsync(async () =>
        {
            // The problem text is sent trimmed, with terminal name, client version and OS version
            // as a context string.
            await App.Diagnostics.ReportAsync("warn", "segnalazione", "operatore", ProblemText.Trim(),
                $"terminal={App.Settings.Machine.TerminalName}; client={AppInfo.Version}; os={Environment.OSVersion}");
            // The text is cleared only after ReportAsync returns without throwing, so a failed
            // send keeps the operator's text.
            ProblemText = "";
        }, "Segnalazione inviata al server (visibile all'amministratore in Diagnostica).", false);
    }

    [RelayCommand]
    private void OpenLogFolder() => Dialogs.OpenFolderInExplorer(ClientSettings.LogDirectory);

    [RelayCommand]
    private async Task CheckUpdates()
    {
        await RunAsync(async () =>
        {
            var result = await App.Updates.CheckAsync(interactive: false);
            var target = App.Updates.Assignment?.Target;
            // With no assigned target, the text reports only the installed version, and the check
            // result is not shown.
            UpdateText = target is null
                ? $"Nessun aggiornamento assegnato a questa postazione: versione installata {AppInfo.Version}."
                : $"Versione {target.ReleaseVersion}: {UpdateStates.Label(target.State)} ({result}). {App.Updates.Message}";
        }, null, false);
    }
}
