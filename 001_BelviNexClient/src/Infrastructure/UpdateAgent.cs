using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Client.Infrastructure;

/// <summary>
/// Aggiornamento del client.
/// Il programma non installa mai MSI mentre è aperto: scarica e verifica, consegna l'installazione al
/// servizio <c>BELVINEX Updater</c> tramite file di richiesta e si chiude; il servizio installa
/// e riapre il programma. Al riavvio l'esito (<c>installed</c>/<c>failed</c>) viene confermato al server.
/// I file di lavoro stanno sotto <see cref="Root"/>; <c>Message</c>, <c>Progress</c>, <c>State</c>
/// e <c>LastOutcome</c> sono esposti all'interfaccia.
/// </summary>
public sealed partial class UpdateAgent : ObservableObject
{
    private readonly ApiClient _api;
    private readonly ClientSettings _settings;
    private readonly DiagnosticsService _diagnostics;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(5) };
    private readonly SemaphoreSlim _gate = new(1, 1);           // mai due controlli concorrenti
    private readonly SemaphoreSlim _completionGate = new(1, 1); // primo esito dopo riavvio, senza rientri
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly Dictionary<string, Func<string?>> _busyChecks = [];
    private int _lastReportedProgress = -1;
    public sealed record PendingInstall(string Version, string PreviousVersion, string RequestedAt);

    /// <summary>L'operatore è presente (sessione attiva e attività recente): mai interrompere il lavoro.</summary>
    public Func<bool> IsOperatorPresent { get; set; } = () => false;
    /// <summary>Chiede conferma all'operatore prima di installare: versione e note. False = rimanda.</summary>
    public Func<string, string, bool>? AskOperator { get; set; }
    /// <summary>Se restituisce un esito, lo adotta al posto della consegna (null = prosegue).</summary>
    public Func<string, string, string?> VerifyAndRequestInstallOverride { get; set; } = (_, _) => null;

    [ObservableProperty]
    private UpdateAssignmentDto? _assignment;
    /// <summary>Stato dell'aggiornamento mostrato al pannello: "", downloading, verified, deferred, installing, installed, failed.</summary>
    [ObservableProperty]
    private string _state = "";
    [ObservableProperty] private int _progress;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private string? _lastOutcome;
    [ObservableProperty] private bool _promptPending;

    public UpdateAgent(ApiClient api, ClientSettings settings, DiagnosticsService diagnostics)
    {
        _api = api; _settings = settings; _diagnostics = diagnostics;
        _timer.Tick += async (_, _) => await CheckAsync();
    }

    /// <summary>
    /// ELRAVIA_CLIENT_HOME, when set, moves all working files under its "machine" subfolder.
    /// Otherwise they go under ProgramData\BELVINEX.
    /// </summary>
    public static string Root => Environment.GetEnvironmentVariable("ELRAVIA_CLIENT_HOME")
        is { } env ? Path.Combine(env, "machine")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BELVINEX");
    public static string Downloads => Path.Combine(Root, "updates");
    public static string Requests => Path.Combine(Root, "updater", "requests");
    public static string Results => Path.Combine(Root, "updater", "results");
    public static string PendingMarker => Path.Combine(Downloads, "pending-client.json");
    /// <summary>Versione di un aggiornamento scaricato e firmato ma non ancora consegnato (installazione rimandata o operatore presente).</summary>
    public string? ReadyVersion => Assignment?.Target is { State: "verified" or "deferred" } t ? t.ReleaseVersion : null;
    public bool HasReadyUpdate => ReadyVersion is not null;
    /// <summary>Chiede la chiusura del programma dopo la consegna al servizio.</summary>
    public Action? RequestShutdown { get; set; }
    /// <summary>
    /// Registering the same name again replaces the previous check.
    /// </summary>
    public void RegisterBusyCheck(string name, Func<string?> check) => _busyChecks[name] = check;
    /// <summary>Motivi per rimandare dai controlli registrati: nessuno = si può installare.</summary>
    public IReadOnlyList<string> BusyReasons() => [.. _busyChecks.Values
        .Select(c => { try { return c(); } catch { return null; } })
        .Where(r => !string.IsNullOrEmpty(r)).Select(r => r!)];

    /// <summary>
    /// The first check runs immediately, then every 5 minutes on the dispatcher thread.
    /// </summary>
    public void Start() { _timer.Start(); _ = CheckAsync(); }
    public void Stop() => _timer.Stop();

    /// <summary>All'avvio: se veniamo da un aggiornamento, legge subito l'esito del servizio e invia il rapporto.</summary>
    public async Task CompleteAfterRestartAsync()
    {
        // Mai due completamenti in parallelo.
        await _completionGate.WaitAsync();
        try
        {
        if (!File.Exists(PendingMarker)) return;
        var pending = JsonSerializer.Deserialize<PendingInstall>(File.ReadAllText(PendingMarker), Json);
        // An unreadable marker is left on disk. While it exists, CheckAsync stops at the marker
        // test, so no new update proceeds.
        if (pending is null || !ReleaseSigning.IsValidVersion(pending.Version))
        {
            Message = "Promemoria dell'aggiornamento non valido: conservato per la verifica in assistenza.";
            _diagnostics.Local("update", Message);
            return;
        }

        var result = ReadResult(pending.Version);
        // Success is judged only by the running version matching the one handed over. The
        // service's result supplies just the message.
        var ok = ReleaseSigning.Compare(AppInfo.Version, pending.Version) == 0;
        // With no matching version and no result, a request still present in .json or .running
        // form means the service has not finished yet.
        if (!ok && result is null)
        {
            var requestPresent = File.Exists(Path.Combine(Requests, pending.Version + "-client.json"))
                || File.Exists(Path.Combine(Requests, pending.Version + "-client.running"));
            if (requestPresent)
            {
                // Il servizio sta ancora elaborando (il rapporto verrà inviato al prossimo controllo): senza l'attesa,
                // il programma segnalerebbe «failed» cancellando il promemoria prima dell'esito reale.
                State = "installing";
                Message = "L'Updater sta ancora elaborando la richiesta; l'esito verrà verificato al prossimo controllo.";
                return;
            }
        }
        LastOutcome = ok
            ? $"Aggiornato alla versione {AppInfo.Version}."
            : $"Aggiornamento alla {pending.Version} non riuscito: in esecuzione la {AppInfo.Version}. {result?.Message}";
        var state = ok ? "installed" : "failed";
        var confirmed = await _api.PostAsync<UpdateTargetDto>("api/v1/updates/report",
            new UpdateReportRequest(pending.Version, state, 100,
            ok ? "Riavviata con la versione attesa" + (result is null ? "" : " · " + result.Message) : null,
            ok ? null : LastOutcome,
            AppInfo.Version));
        // Cancella il promemoria SOLO dopo conferma coerente: rete caduta o risposta incoerente
        // lasciano il promemoria, al prossimo avvio si ritenta (mai esito perso + pacchetto cancellato).
        if (confirmed is null
            || !string.Equals(confirmed.ReleaseVersion, pending.Version, StringComparison.Ordinal)
            || !string.Equals(confirmed.State, state, StringComparison.Ordinal))
        {
            Message = "Conferma dell'esito non coerente: promemoria conservato, nuovo tentativo al prossimo controllo.";
            _diagnostics.Local("update", Message);
            return;
        }
        File.Delete(PendingMarker);
        State = state;
        Message = LastOutcome;
        _diagnostics.Local("update", LastOutcome);
        // Only deleting the package folder is conditional. The marker was already removed for both
        // outcomes once they were confirmed.
        if (ok)
        {
            // Solo in caso di successo (la versione scaricata è diventata quella in esecuzione)
            // scarta il pacchetto: con «failed» resta per il nuovo tentativo/diagnosi dell'operatore.
            try { Directory.Delete(Path.Combine(Downloads, pending.Version), true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* cartella lasciata: nessun effetto sull'esito */ }
        }
        }
        catch (Exception e) when (e is ApiException or IOException or UnauthorizedAccessException or JsonException)
        {
            // Il promemoria resta sotto Downloads: nessuna perdita, l'esito verrà ritentato al prossimo avvio.
            Message = "Esito dell'aggiornamento ancora da confermare; nuovo tentativo al prossimo controllo. " + e.Message;
            _diagnostics.Local("update", Message);
        }
        finally
        {
            _completionGate.Release();
        }
    }

    /// <summary>Verifica e scarica il pacchetto; con l'operatore presente si ferma a «scaricato».</summary>
    public async Task<string> CheckAsync(bool interactive = false)
    {
        if (string.IsNullOrEmpty(_settings.Machine.TerminalToken)) return "non abbinata";
        // WaitAsync(0) does not wait. A timer tick arriving during a running check returns the
        // current State immediately.
        if (!await _gate.WaitAsync(0)) return State;
        try
        {
            // Prima l'esito di un'eventuale installazione precedente: con il promemoria ancora aperto non si prosegue.
            await CompleteAfterRestartAsync();
            // A marker still present means the previous outcome is unconfirmed. No new assignment
            // is processed until it is confirmed.
            if (File.Exists(PendingMarker)) return State;
            UpdateAssignmentDto got;
            try { got = await _api.GetAsync<UpdateAssignmentDto>("api/v1/updates/assignment"); }
            catch (ApiException e) { _diagnostics.Local("update", e.Message); return State; }
            Assignment = got;
            // Cambi del target nello stesso oggetto: le proprietà calcolate vanno notificate a mano.
            OnPropertyChanged(nameof(ReadyVersion));
            OnPropertyChanged(nameof(HasReadyUpdate));
            // A missing target, manifest or release means nothing is assigned, so the panel is
            // cleared.
            if (got.Target is null || got.Manifest is null || got.Release is null) { State = ""; Progress = 0; Message = null; return "nessuno"; }
            var target = got.Target;
            var manifest = got.Manifest;

            // Consegna già avviata dal servizio (file-request depositata e non ancora cancellata):
            // mai ridepositare la stessa uscita finché il servizio non l'ha elaborata.
            if (target.State == "installing") { State = target.State; return State; }

            // Versione già in esecuzione (o più recente):
            // mai riscaricare né riproporre lo stesso aggiornamento.
            if (!ReleaseSigning.IsNewer(manifest.Version, AppInfo.Version))
            {
                // A manifest that is not newer than the running version is reported as installed,
                // so the server stops assigning it.
                await ReportAsync(manifest.Version, "installed", 100, "Versione già in esecuzione",
                    null, AppInfo.Version);
                return "installed";
            }

            // Rinvio ancora valido: si rispetta, salvo richiesta esplicita dell'operatore.
            if (target is { State: "deferred", DeferredUntil: {} d }
                && Iso.TryParse(d, out var until) && until > DateTimeOffset.UtcNow && !interactive)
            {
                State = "deferred"; Message = target.Message; return State;
            }

            var manifestVerify = ReleaseSigning.Verify(manifest, ReleaseSigning.TrustedKeys(AppContext.BaseDirectory));
            if (!manifestVerify.Ok) return await FailAsync(manifest.Version, $"Manifest non autentico: {manifestVerify.Error}");
            // The release requires at least this server version. An older server fails the update
            // before any download.
            if (ReleaseSigning.Compare(got.ServerVersion, manifest.Compatibility.MinServerVersion) < 0)
                return await FailAsync(manifest.Version, $"La release richiede un server almeno {manifest.Compatibility.MinServerVersion} (attuale {got.ServerVersion}): aggiornare prima il server.");

            var dir = Path.Combine(Downloads, manifest.Version);
            Directory.CreateDirectory(dir);
            var package = Path.Combine(dir, manifest.Package.FileName);
            var part = package + ".part";
            // A file of the right size skips the download. The SHA-256 check below still runs
            // every time.
            if (!File.Exists(package) || new FileInfo(package).Length != manifest.Package.SizeBytes)
            {
                State = "downloading";
                if (!await DownloadAsync(got.PackagePath, part, manifest.Package.SizeBytes, manifest.Version)) return State;
                File.Move(part, package, true);
                await ReportAsync(manifest.Version, "downloaded", 100, "Pacchetto scaricato", null, null);
            }
            if (!string.Equals(ReleaseSigning.Sha256File(package), manifest.Package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Impronta diversa dal manifest firmato: mai installare un file diverso da quello firmato.
                try { File.Delete(package); } catch (IOException) { /* nuovo tentativo al prossimo controllo */ }
                return await FailAsync(manifest.Version, "Impronta SHA-256 del pacchetto scaricato diversa da quella firmata: file scartato (verrà riscaricato al prossimo controllo).");
            }
            // release.json is written only after the hash matches. Its path is what the request to
            // the service points to.
            File.WriteAllText(Path.Combine(dir, "release.json"), ReleaseSigning.Serialize(manifest));
            // Evento «verificato» inviato una sola volta: non se il target è già verificato o rinviato.
            if (target.State is not ("verified" or "deferred"))
                await ReportAsync(manifest.Version, "verified", 100, "Pacchetto verificato sulla postazione", null, null);
            State = "verified";
            Progress = 100;
            OnPropertyChanged(nameof(ReadyVersion));
            OnPropertyChanged(nameof(HasReadyUpdate));
            // Operazioni in corso: si rimanda.
            var busy = BusyReasons();
            // Any registered busy reason defers the update before the operator is considered.
            if (busy.Count > 0) return await DeferAsync(manifest.Version, "Rinviato: " + string.Join("; ", busy));
            if (IsOperatorPresent())
            {
                // Operatore presente: la conferma si chiede solo su richiesta o al controllo successivo.
                if (AskOperator is null || (!interactive && !PromptPending)) { PromptPending = true; return await DeferAsync(manifest.Version, "In attesa della conferma dell'operatore"); }
                // Declining clears PromptPending, so the next prompt again waits one check.
                if (!AskOperator(manifest.Version, manifest.Notes)) { PromptPending = false; return await DeferAsync(manifest.Version, "Rinviato dall'operatore"); }
            }
            return await HandOverAsync(manifest, package, Path.Combine(dir, "release.json"));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The interactive flag bypasses a valid deferral and shows the prompt straight away.
    /// </summary>
    public Task<string> InstallNowAsync() => CheckAsync(interactive: true);

    // Scarica con offset (.part): rete/PC caduti ⇒ riprende al prossimo controllo, mai riparte da zero.
    private async Task<bool> DownloadAsync(string packagePath, string partPath, long expectedSize, string version)
    {
        var offset = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
        // A .part longer than the declared size cannot belong to this package, so it is dropped
        // and the download restarts.
        if (offset > expectedSize) { File.Delete(partPath); offset = 0; }
        try
        {
            using var request = _api.Build(HttpMethod.Get, packagePath);
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            using var response = await _api.SendCore(request, default, HttpCompletionOption.ResponseHeadersRead, TimeSpan.FromMinutes(2));
            // Here 416 means the saved offset is no longer usable. The .part is discarded and this
            // round ends; the next check downloads from the beginning.
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) { File.Delete(partPath); offset = 0; return false; }
            if (!response.IsSuccessStatusCode) { Message = $"Scaricamento non riuscito ({(int)response.StatusCode}); riprovo al prossimo controllo."; return false; }
            // A server that ignores Range answers 200 with the whole file. In that case the .part
            // is recreated from byte zero instead of appending a second full copy.
            var append = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            await using var file = new FileStream(partPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
            // The offset is reset only after choosing Create, so progress counts the bytes of this
            // response starting from zero.
            if (!append) offset = 0;
            await using var stream = await response.Content.ReadAsStreamAsync();
            var buffer = new byte[256 * 1024];
            // The 30-minute limit covers the whole body read and write. On expiry,
            // OperationCanceledException is caught below and the .part is kept.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
            int read;
            while ((read = await stream.ReadAsync(buffer, cts.Token)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                offset += read;
                // For example, 52,428,800 of 104,857,600 bytes gives 50. Math.Max keeps a declared
                // size of 0 from dividing by zero.
                var percent = (int)(offset * 100 / Math.Max(1, expectedSize));
                Progress = percent;
                // Progress is sent to the server only every 10 points or more, for example at 10,
                // 20 and 30, not on every 256 KB buffer.
                if (percent - _lastReportedProgress >= 10)
                {
                    _lastReportedProgress = percent;
                    await ReportAsync(version, "downloading", percent, $"{offset / 1048576} di {expectedSize / 1048576} MB", null, null, quiet: true);
                }
            }
            // The stream can end early without an exception. Any length other than the declared
            // size leaves the .part in place for resuming.
            if (offset != expectedSize)
            {
                // Rete caduta a metà: il .part resta e riparte da lì al prossimo controllo.
                Message = $"Scaricamento interrotto a {offset} di {expectedSize} byte; riprende al prossimo controllo.";
                return false;
            }
            // The threshold is reset only after a complete download. After an interruption,
            // resumed reports continue from the last value sent.
            _lastReportedProgress = -1;
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException or ApiException)
        {
            Message = $"Scaricamento interrotto ({e.Message}); riprende al prossimo controllo.";
            _diagnostics.Local("update", Message);
            await ReportAsync(version, "downloading", Progress, Message, null, null, quiet: true);
            return false;
        }
    }

    private async Task<string> HandOverAsync(ReleaseManifest manifest, string package, string manifestPath)
    {
        // Esito sostituito dall'esterno: nessuna consegna.
        if (VerifyAndRequestInstallOverride(manifest.Version, package) is { } overridden) { State = overridden; return overridden; }
        // Consegna al servizio Updater: senza di lui nessuna installazione.
        if (!UpdaterAvailable(out var why)) return await FailAsync(manifest.Version, why);
        Directory.CreateDirectory(Requests);
        // ProcessPath can be null. The fallback is the executable name in the base directory.
        var exe = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "BelviNex.exe");
        var request = new UpdaterRequest(manifest.Version, manifestPath, package, "client", Iso.Format(DateTimeOffset.UtcNow), exe,
            null, AppInfo.Version);
        // Ordine: 1) promemoria scritto prima di depositare la richiesta: se il processo cade
        // subito dopo, il riavvio registra sempre l'esito reale o lascia il pacchetto per il retry;
        // 2) richiesta scritta in .tmp e rinominata sullo stesso filesystem: il servizio non legge mai
        //    un JSON a metà.
        var tempRequest = Path.Combine(Requests, manifest.Version + "-client.json.tmp");
        // The request is written as .tmp first. The marker is written next, so the request still
        // stays invisible to the service until the final rename.
        File.WriteAllText(tempRequest, JsonSerializer.Serialize(request, Json));
        // The marker goes in place before the request is renamed into Requests. If the process
        // dies between the two moves, the next start finds a marker with no request and no result,
        // and reports the outcome from the running version.
        File.WriteAllText(PendingMarker + ".tmp", JsonSerializer.Serialize(new PendingInstall(manifest.Version, AppInfo.Version, Iso.Format(DateTimeOffset.UtcNow)), Json));
        // The marker also goes through .tmp plus rename, so a crash never leaves a half-written
        // marker that would fail to deserialize at start.
        File.Move(PendingMarker + ".tmp", PendingMarker, true);
        // The rename publishes the request only once its content is complete, so the service sees
        // either nothing or the whole JSON.
        File.Move(tempRequest, Path.Combine(Requests, manifest.Version + "-client.json"), true);
        await ReportAsync(manifest.Version, "installing", 100, "Consegnato al servizio Updater; il programma si chiude e si riapre aggiornato", null, null);
        State = "installing";
        // The shutdown follows the handover. Without a handler, the program stays open with State
        // installing.
        RequestShutdown?.Invoke();
        return State;
    }

    /// <summary>Servizio Updater installato e avviato. Senza di lui niente consegna.</summary>
    private static bool UpdaterAvailable(out string why)
    {
        why = "";
        if (!OperatingSystem.IsWindows()) { why = "Servizio Updater disponibile solo su Windows."; return false; }
        try
        {
            using var service = new System.ServiceProcess.ServiceController("BelviNexUpdater");
            // Only Running is accepted. Stopped, StartPending or any other status blocks the
            // handover with that status in the message.
            if (service.Status == System.ServiceProcess.ServiceControllerStatus.Running) return true;
            why = $"Servizio «BELVINEX Updater» {service.Status}: avviarlo (services.msc) o reinstallare il programma.";
            return false;
        }
        catch (InvalidOperationException)
        {
            why = "Servizio «BELVINEX Updater» non installato su questa postazione: eseguire l'MSI manualmente una volta; da allora gli aggiornamenti saranno automatici.";
            return false;
        }
    }

    private async Task<string> DeferAsync(string version, string reason) { State = "deferred"; Message = reason; await ReportAsync(version, "deferred", 100, reason, null, null); return State; }
    /// <summary>
    /// Progress keeps its last value, so a failure during a download is reported at the percentage
    /// reached.
    /// </summary>
    private async Task<string> FailAsync(string version, string? error) { State = "failed"; Message = error; _diagnostics.Local("update", error); await ReportAsync(version, "failed", Progress, null, error, AppInfo.Version); return State; }

    private async Task ReportAsync(string version, string state, int progress, string? message, string? error, string? installedVersion, bool quiet = false)
    {
        // Report errors never interrupt the update. quiet suppresses the local log for frequent
        // progress reports.
        try { await _api.PostAsync<UpdateTargetDto>("api/v1/updates/report", new UpdateReportRequest(version, state, progress, message, error, installedVersion)); }
        catch (ApiException e) { if (!quiet) _diagnostics.Local("update", "rapporto non inviato: " + e.Message); }
    }

    /// <summary>Esito scritto dal servizio Updater per una versione.</summary>
    public static UpdaterResult? ReadResult(string version)
    {
        var path = Path.Combine(Results, version + ".json");
        if (!File.Exists(path)) return null;
        // A result that is not valid JSON is treated as absent, as if the service had not written
        // it yet.
        try { return JsonSerializer.Deserialize<UpdaterResult>(File.ReadAllText(path), Json); }
        catch (JsonException) { return null; }
    }
}
