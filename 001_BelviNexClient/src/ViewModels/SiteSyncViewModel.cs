/*
 * Drives the admin screen that links the client to the shop website and pushes stock and catalog
 * through a server-side outbox. Each action calls an endpoint under api/v1/site-sync, and most
 * store the returned status in Status. OnStatusChanged then raises notifications for every derived
 * text and flag, and copies the server settings back into the editable fields. RefreshAsync
 * reloads the outbox and keeps the current selection when that job still exists. Changing
 * SelectedJob loads that job's attempts. Retry and Resolve send the job's Version along with its
 * id.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Client.ViewModels;

/// <summary>
/// Collegamento in uscita al sito del negozio: il server invia giacenze e
/// catalogo dopo l'approvazione del collegamento sul sito.
/// </summary>
public sealed partial class SiteSyncViewModel : ViewModelBase
{
    public ObservableCollection<SiteSyncLogDto> Log { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();
    public ObservableCollection<SiteSyncOutboxRow> Outbox { get; } = new();
    public ObservableCollection<SiteSyncAttemptDto> Attempts { get; } = new();
    /// <summary>
    /// The selected outbox row. Its job id and state gate the retry, resolve and confirm actions,
    /// and changing it reloads Attempts.
    /// </summary>
    [ObservableProperty] private SiteSyncOutboxRow? _selectedJob;
    /// <summary>
    /// Incremented on every selection change, so only the attempts response for the latest
    /// selection is applied.
    /// </summary>
    private int _attemptSequence;

    [ObservableProperty] private string _resolutionNote = "";
    [ObservableProperty] private SiteSyncStatusDto? _status;
    [ObservableProperty] private string _siteUrl = "https://www.negozio.example";
    [ObservableProperty] private bool _autoEnabled;
    /// <summary>
    /// Kept as text for the input field. SaveSettings parses it and rejects values below 5.
    /// </summary>
    [ObservableProperty] private string _intervalMinutes = "30";
    [ObservableProperty] private string _deviceName = "Server BELVINEX";
    /// <summary>
    /// Set once a non-null status has been applied. InitializeAsync uses it to skip a second load.
    /// </summary>
    [ObservableProperty] private bool _loaded;

    public SiteSyncViewModel(AppServices app) : base(app) { }

    /// <summary>
    /// Retry needs an admin session and an approved link. The selected job must be the one the
    /// server reports as the open send, in state pending or uncertain.
    /// </summary>
    public bool CanRetry =>
        IsAdmin && IsLinked &&
        SelectedJob?.Job.Id == Status?.Pending?.Id &&
        SelectedJob?.Job.State is "pending" or "uncertain";

    /// <summary>
    /// The pattern applies to State, so this is IsAdmin together with State being pending or
    /// uncertain. A null selection gives false.
    /// </summary>
    public bool CanResolve =>
        IsAdmin && SelectedJob?.Job.State is "pending" or "uncertain";

    public bool CanConfirm =>
        IsAdmin && SelectedJob?.Job.State == "uncertain";

    public string PendingText =>
        Status?.Pending is not { } p
            ? "Nessun invio aperto."
            : $"Invio {p.Id}: {SiteSyncOutboxRow.StateLabel(p.State)}. " +
              "Le nuove revisioni attendono la chiusura di questo invio.";

    public bool IsAdmin => Session.IsAdmin;
    public bool IsLinked => Status?.Status == "approved";
    public bool IsPending => Status?.Status == "pending";
    /// <summary>
    /// True for any status that reflects a current or past link request. For "none" or null,
    /// SaveSettings and Pair proceed without asking for confirmation.
    /// </summary>
    public bool HasLink => Status?.Status is "pending" or "approved" or "revoked" or "expired";

    /// <summary>
    /// Maps the server link status to a user message. Unknown values are shown as received, and a
    /// null status gives an empty string.
    /// </summary>
    public string StatusText => Status?.Status switch
    {
        "none" => "Nessun collegamento: avvia il collegamento, poi approvalo dal pannello amministratore del sito entro 10 minuti.",
        "pending" => $"Richiesta inviata al sito (id {Status!.LinkId}): approvala dal pannello amministratore del sito entro {Iso.ToLocalDisplay(Status!.PendingUntil, true)} e premi «Verifica approvazione».",
        "approved" => $"Collegato dal {Iso.ToLocalDisplay(Status!.LinkedAt, true)} come «{Status!.DeviceName}».",
        "revoked" => "Collegamento revocato dal sito: avviane uno nuovo.",
        "expired" => "Richiesta scaduta senza approvazione: avviane una nuova.",
        _ => Status?.Status ?? ""
    };

    public string LastSendText => Status is null
        ? ""
        : Status.LastSentAt is null
            ? "Nessun invio riuscito finora."
            : $"Ultimo invio {Iso.ToLocalDisplay(Status.LastSentAt, true)}: {Status.LastResult}";

    /// <summary>
    /// The payload size is shown in whole kilobytes by integer division. For example, 5000 bytes
    /// shows as 4 KB, and anything under 1024 bytes shows as 0 KB.
    /// </summary>
    public string PreviewText => Status is null
        ? ""
        : $"Verrebbero inviati {Status.Preview.Stock} giacenze di {Status.Preview.PublishedProducts} articoli pubblicati " +
          $"e {Status.Preview.Products} prodotti di catalogo " +
          $"({(Status.Preview.CatalogReady ? "catalogo pronto" : "catalogo non pronto: il sito conserva quello attuale")}), " +
          $"{Status.Preview.PayloadBytes / 1024} KB.";

    /// <summary>
    /// With no status, the lifted comparison of null against 0 is false.
    /// </summary>
    public bool HasErrors => Status?.Preview.Errors.Count > 0;
    public string ErrorsText => Status is null ? "" : string.Join("\n", Status.Preview.Errors);

    public Task InitializeAsync()
    {
        // Non-admins never load, and an already loaded view is not loaded again.
        if (!IsAdmin || Loaded) return Task.CompletedTask;
        return RefreshAsync();
    }

    [RelayCommand] private Task Refresh() => RefreshAsync();

    private Task RefreshAsync() => RunAsync(async () =>
    {
        Status = await Api.GetAsync<SiteSyncStatusDto>("api/v1/site-sync");
        // The selected id is captured before the outbox is replaced so the same job can be
        // reselected. If that job is gone, the first row is used, or null when the outbox is
        // empty.
        var selected = SelectedJob?.Job.Id;
        var outbox = await Api.GetAllPagesAsync<SiteSyncOutboxDto>("api/v1/site-sync/outbox?pageSize=100");
        Replace(Outbox, outbox.Items.Select(x => new SiteSyncOutboxRow(x)));
        SelectedJob = Outbox.FirstOrDefault(x => x.Job.Id == selected) ?? Outbox.FirstOrDefault();
    }, null, true);

    [RelayCommand]
    private async Task SaveSettings()
    {
        // The trimmed text must parse as an integer of at least 5. Inputs such as "4" or "abc"
        // stop here without calling the server.
        if (!int.TryParse(IntervalMinutes.Trim(), out var m) || m < 5)
        {
            Notifier.Warning("Intervallo in minuti non valido (minimo 5).");
            return;
        }
        if (Status is not null && SiteUrl.Trim().TrimEnd('/') != Status.SiteUrl
            && HasLink && !Dialogs.Confirm(
                "Cambiare sito rimuove il collegamento attuale e disattiva gli invii automatici. " +
                "Sarà necessaria una nuova approvazione sul sito.", "Cambia sito"))
            return;
        await RunAsync(async () =>
        {
            Status = await Api.PutAsync<SiteSyncStatusDto>(
                "api/v1/site-sync/settings",
                new SiteSyncSettingsRequest(SiteUrl.Trim(), AutoEnabled, m));
        }, "Impostazioni del sito salvate.", false);
    }

    [RelayCommand]
    private async Task Pair()
    {
        if (HasLink && !Dialogs.Confirm("Esiste già un collegamento. Avviarne uno nuovo lo sostituisce " +
                                        "(sul sito il precedente va revocato).", "Nuovo collegamento"))
            return;
        await RunAsync(async () =>
        {
            Status = await Api.PostAsync<SiteSyncStatusDto>(
                "api/v1/site-sync/pair", new SiteSyncPairRequest(DeviceName.Trim()));
        }, "Richiesta inviata al sito: approvala dal pannello amministratore, poi premi «Verifica approvazione».", false);
    }

    [RelayCommand]
    private Task Check() => RunAsync(async () =>
    {
        Status = await Api.PostAsync<SiteSyncStatusDto>("api/v1/site-sync/check", new { });
    }, "Stato del collegamento aggiornato.", false);

    [RelayCommand]
    private async Task Send()
    {
        // The guards run in order. An approved link is required, and an open send in any state
        // other than pending must be reconciled first. Preview errors block only when there is no
        // open send, since resuming reuses stored content.
        if (!IsLinked) { Notifier.Warning("Collegamento non approvato."); return; }
        if (Status?.Pending is not null and { State: not "pending" })
        {
            Notifier.Warning("Verificare l'invio aperto nella coda prima di creare una nuova revisione.");
            return;
        }
        if (HasErrors && Status?.Pending is null)
        {
            Notifier.Warning("Correggere gli errori dell'anteprima prima dell'invio."); return;
        }
        // When an open send exists, the confirmation offers to resume it instead of showing the
        // new preview.
        var pending = Status?.Pending;
        if (!Dialogs.Confirm(pending is not null
            ? $"Riprendere l'invio {pending.Id} usando il contenuto già conservato?"
            : PreviewText + "\n\nInviare ora al sito?", "Invio al sito"))
            return;
        await RunAsync(async () =>
        {
            // The server result carries its own message, so no fixed success text is passed. The
            // refresh afterwards reloads status and outbox.
            var result = await Api.PostAsync<SiteSyncSendResultDto>("api/v1/site-sync/send", new { });
            if (result.Ok) Notifier.Success(result.Message); else Notifier.Warning(result.Message);
            await RefreshAsync();
        }, null, false);
    }

    [RelayCommand]
    private async Task Unlink()
    {
        if (!Dialogs.Confirm("Rimuovere il collegamento dal gestionale? " +
                             "Ricordati di revocarlo anche dal pannello amministratore del sito.", "Scollega"))
            return;
        await RunAsync(async () =>
        {
            Status = await Api.PostAsync<SiteSyncStatusDto>("api/v1/site-sync/unlink", new { });
        }, "Collegamento rimosso.", false);
    }

    [RelayCommand]
    private async Task Retry()
    {
        // The command is declared without a CanExecute link, so CanRetry is checked on entry.
        if (!CanRetry || SelectedJob is not { } selected) return;
        if (!Dialogs.Confirm($"Ritentare l'invio {selected.Job.Id} con lo stesso contenuto e la stessa revisione? " +
                             "Un 409 richiederà comunque verifica sul sito.", "Riprova invio conservato"))
            return;
        await RunAsync(async () =>
        {
            var result = await Api.PostAsync<SiteSyncSendResultDto>(
                $"api/v1/site-sync/outbox/{selected.Job.Id}/retry",
                new SiteSyncRetryRequest(selected.Job.Version));
            if (result.Ok) Notifier.Success(result.Message);
            else Notifier.Warning(result.Message);
            await RefreshAsync();
        }, null, false);
    }

    [RelayCommand]
    private async Task Resolve(string outcome)
    {
        // Only the outcomes "confirmed" and "abandoned" are accepted from the command parameter.
        // Any other value returns silently.
        if (!CanResolve || SelectedJob is not { } selected || outcome is not ("confirmed" or "abandoned")) return;
        // Trimming applies only to this length check. For example, a note with 9 characters after
        // trimming is rejected, while the untrimmed text is what gets sent.
        if (ResolutionNote.Trim().Length < 10)
        {
            Notifier.Warning("Indicare l'evidenza verificata sul sito o il motivo dell'abbandono.");
            return;
        }
        if (!Dialogs.Confirm(outcome == "confirmed"
            ? "Confermare manualmente la ricezione dopo aver verificato sul sito revisione e contenuto?"
            : "Abbandonare questo invio e consentire una nuova revisione? " +
              "I dati eventualmente già ricevuti dal sito non vengono cancellati.", "Riconcilia invio"))
            return;
        // The note is copied before the awaited call so the request carries the text confirmed
        // here. The refresh that follows can change the selection, and a selection change clears
        // ResolutionNote.
        var note = ResolutionNote;
        await RunAsync(async () =>
        {
            await Api.PostAsync<SiteSyncOutboxDto>(
                $"api/v1/site-sync/outbox/{selected.Job.Id}/resolve",
                new SiteSyncResolveRequest(selected.Job.Version, outcome, note));
            await RefreshAsync();
        }, "Riconciliazione registrata.", false);
    }

    [RelayCommand]
    private async Task ExportQueued()
    {
        if (SelectedJob is not { } selected) return;
        // The suggested file name includes the job id, so exports of different jobs do not collide
        // by default.
        var path = Dialogs.SaveFile("Payload JSON (*.json)|*.json",
            $"elravia-sito-invio-{selected.Job.Id}.json");
        if (path is null) return;
        await RunAsync(async () =>
        {
            await File.WriteAllBytesAsync(
                path, await Api.DownloadAsync($"api/v1/site-sync/outbox/{selected.Job.Id}/payload"));
        }, "Contenuto originale dell'invio salvato.", false);
    }

    [RelayCommand]
    private async Task ExportPreview()
    {
        var path = Dialogs.SaveFile("Anteprima JSON (*.json)|*.json", "elravia-sito-anteprima.json");
        if (path is null) return;
        await RunAsync(async () =>
        {
            await File.WriteAllBytesAsync(path, await Api.DownloadAsync("api/v1/site-sync/snapshot"));
        }, "Anteprima salvata: nessun dato inviato al sito.", false);
    }

    [RelayCommand]
    private void OpenSite()
    {
        // Only text that parses as an absolute URI is opened. Anything else is ignored without a
        // message.
        if (Uri.TryCreate(SiteUrl, UriKind.Absolute, out var uri))
            Dialogs.OpenUrl(uri.AbsoluteUri);
    }

    partial void OnSelectedJobChanged(SiteSyncOutboxRow? value)
    {
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(CanResolve));
        OnPropertyChanged(nameof(CanConfirm));
        // The note and the attempts list are cleared on every selection change, including a change
        // to null.
        ResolutionNote = "";
        Attempts.Clear();
        // The sequence is taken before the null return, so switching to no selection also
        // invalidates any attempts request still in flight.
        var sequence = ++_attemptSequence;
        if (value is null) return;
        _ = RunAsync(async () =>
        {
            var attempts = await Api.GetAsync<List<SiteSyncAttemptDto>>(
                $"api/v1/site-sync/outbox/{value.Job.Id}/attempts");
            // A response for an earlier selection carries an older sequence and is dropped. This
            // keeps fast switching from showing another job's attempts.
            if (sequence == _attemptSequence) Replace(Attempts, attempts);
        }, null, true);
    }

    partial void OnStatusChanged(SiteSyncStatusDto? value)
    {
        // All of these read Status, so each must be notified whenever Status changes.
        foreach (var name in new[]
        {
            nameof(IsLinked), nameof(IsPending), nameof(HasLink), nameof(StatusText), nameof(LastSendText),
            nameof(PreviewText), nameof(HasErrors), nameof(ErrorsText), nameof(PendingText),
            nameof(CanRetry), nameof(CanResolve), nameof(CanConfirm)
        })
            OnPropertyChanged(name);
        // When status becomes null, the log and warnings are emptied rather than left stale.
        Replace(Log, value?.Log ?? Array.Empty<SiteSyncLogDto>());
        Replace(Warnings, value?.Preview.Warnings ?? Array.Empty<string>());
        if (value is null) return;
        SiteUrl = value.SiteUrl;
        AutoEnabled = value.AutoEnabled;
        IntervalMinutes = value.IntervalMinutes.ToString();
        // A blank device name from the server keeps the name currently entered.
        if (!string.IsNullOrWhiteSpace(value.DeviceName)) DeviceName = value.DeviceName;
        Loaded = true;
    }
}
