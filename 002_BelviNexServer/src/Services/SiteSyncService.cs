/*
 * Links this server to a web site and pushes product and stock snapshots to it over HTTP, with the
 * whole transport on the server side. Pairing takes two steps. PairAsync posts a request and
 * stores the pending link, then CheckApprovalAsync polls the site and resolves the link with the
 * token the site returns. SendAsync and RetryAsync claim an outbox job under a one-slot gate, and
 * Transmit posts the job's payload and maps the reply to confirmed, rejected or uncertain. A
 * background loop calls AutoSendIfDueAsync every minute, and SiteAdminAsync relays admin reads and
 * writes to the site.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using Microsoft.Extensions.Logging;

namespace BelviNex.Server.Services;

/// <summary>Invio prodotti/giacenze al sito. Trasporto interamente server-side.</summary>
public sealed partial class SiteSyncService(SiteSyncStore store, SiteSyncOutboxStore outbox, SystemStore system, IClock clock)
{
    private SiteSyncStore _store = store;
    private SiteSyncOutboxStore _outbox = outbox;
    private SystemStore _system = system;
    private IClock _clock = clock;
    /// <summary>
    /// SendAsync and RetryAsync share this single-slot gate and take it with a zero timeout, so a
    /// second caller fails at once with ConcurrencyException rather than queueing behind a
    /// transmission in progress.
    /// </summary>
    private readonly SemaphoreSlim Gate = new(1, 1);
    // I test sostituiscono solo il trasporto; URL, token e Outbox restano quelli reali.
    private HttpMessageHandler? _handler;
    /// <summary>
    /// Replaces the default handler for every client made afterwards; since each client is created
    /// with disposeHandler false, one handler instance can serve many calls.
    /// </summary>
    public HttpMessageHandler Transport { set => _handler = value; }

    private HttpClient Client()
    {
        // Without an injected handler, redirects are not followed: a 3xx reply comes back as-is
        // and counts as non-success. A new client is built per call and disposed by the caller's
        // using.
        var c = _handler is null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            : new HttpClient(_handler, disposeHandler: false);
        // Covers the whole exchange; on expiry HttpClient raises a TaskCanceledException, an
        // OperationCanceledException, which the callers catch together with transport errors.
        c.Timeout = TimeSpan.FromSeconds(40);
        c.DefaultRequestHeaders.UserAgent.ParseAdd("BelviNexDesktop/" + ServerInfo.Version);
        return c;
    }

    /// <summary>
    /// Assembles the view from stored settings, a snapshot built fresh on each call (only its
    /// preview is returned), the last 30 log entries and the outbox job active for the current link
    /// version, which may be null.
    /// </summary>
    public SiteSyncStatusDto Status()
    {
        var s = _store.Get();
        var built = _store.Build();
        return new SiteSyncStatusDto(
            s.SiteUrl, s.DeviceName, s.Status, s.LinkId, s.LinkedAt, s.PendingUntil,
            s.AutoEnabled, s.IntervalMinutes, s.LastRevision, s.LastSentAt, s.LastResult, s.LastError,
            s.LastProducts, s.LastStock, built.Preview, _store.Log(30), _outbox.Active(s.LinkVersion));
    }

    /// <summary>Richiede l'approvazione. Il token riapparirà in una risposta successiva e solo se approvato.</summary>
    public async Task<SiteSyncStatusDto> PairAsync(SiteSyncPairRequest request, Principal principal, CancellationToken ct)
    {
        principal.Require(Permission.SiteSettingsEdit);
        if (!principal.IsAdmin) throw new ForbiddenException("Collegamento riservato all'amministratore.");
        // The site URL comes from stored settings, not from the request; only the device name is
        // taken from the caller.
        var url = SiteSyncValidator.NormalizeSiteUrl(_store.Get().SiteUrl);
        // A blank name falls back to the machine name; after trimming, more than 80 characters, a
        // colon or any control character is refused before any network call.
        var name = string.IsNullOrWhiteSpace(request.DeviceName) ? Environment.MachineName :
            request.DeviceName.Trim();
        if (name.Length > 80 || name.Contains(':') || name.Any(char.IsControl))
            throw new ValidationException("Nome workstation non valido.");

        using var c = Client();
        using var r = new HttpRequestMessage(HttpMethod.Post, url + "/api/elravia-sync/pair");
        r.Content = new StringContent(JsonSerializer.Serialize(new { deviceName = name }), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        // Transport errors, timeouts and cancellation become a ConcurrencyException without
        // touching the store.
        try { response = await c.SendAsync(r, ct); }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            throw new ConcurrencyException("Il sito non ha confermato la richiesta: riprovare prima di creare nuovi collegamenti.", null);
        }
        string body;
        // The response is disposed once the body is read; only its status code is used afterwards.
        using (response) body = await response.Content.ReadAsStringAsync(ct);

        string? pendingLinkId = null; long pendingVersion = 0;
        if (response.IsSuccessStatusCode)
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // A success reply must carry a string link_id accepted by the validator, otherwise the
            // call fails before anything is saved.
            if (!root.TryGetProperty("link_id", out var id) || id.ValueKind != JsonValueKind.String ||
                !SiteSyncValidator.ValidPendingLinkId(id.GetString()))
                throw new ValidationException("Risposta del sito non conforme al collegamento.");
            pendingLinkId = id.GetString();
            // link_version is optional: {"link_version": 7} gives 7, a missing property gives 0.
            pendingVersion = LinkVersion(root);
        }
        var status = response.StatusCode;
        // Save runs before the status check, so a non-success reply still reaches the store with a
        // null link id; the log entry follows and the exception is thrown only after both.
        _store.Save(pendingLinkId, url, name);
        // A version is bound only when the site sent a positive one alongside a valid link id; 0
        // binds nothing.
        if (pendingLinkId is not null && pendingVersion > 0) _store.BindLinkVersion(pendingVersion);
        _system.Log("info", "site-sync", url,
            response.IsSuccessStatusCode ? "Richiesta di collegamento inviata: in attesa di approvazione dal sito" :
            "Tentativo di collegamento fallito HTTP " + (int)status,
            null, principal.OperatorId, new { status = (int)status });
        if (!response.IsSuccessStatusCode) throw new ValidationException("Sito non raggiungibile o richiesta non riuscita. Stato di collegamento invariato.");
        return Status();
    }

    /// <summary>The link version the site assigns in its answer (<c>link_version</c>), 0 when absent.</summary>
    private static long LinkVersion(JsonElement root) =>
        root.TryGetProperty("link_version", out var v) && v.TryGetInt64(out var n) ? n : 0;

    public async Task<SiteSyncStatusDto> CheckApprovalAsync(Principal principal, CancellationToken ct)
    {
        principal.Require(Permission.SiteSettingsEdit);
        if (!principal.IsAdmin) throw new ForbiddenException("Collegamento riservato all'amministratore.");
        var s = _store.Get();
        // Only a pending link with both a site URL and a link id can be checked; the link id
        // travels escaped in the query string.
        if (s.Status != "pending" || string.IsNullOrEmpty(s.SiteUrl) || string.IsNullOrEmpty(s.LinkId))
            throw new ValidationException("Non esiste una richiesta in attesa.");

        using var c = Client();
        using var r = new HttpRequestMessage(HttpMethod.Get,
            s.SiteUrl + "/api/elravia-sync/pair/status?link_id=" + Uri.EscapeDataString(s.LinkId));
        HttpResponseMessage response;
        try { response = await c.SendAsync(r, ct); }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        { throw new ConcurrencyException("Il sito non ha risposto: verifica non conclusa, riprovare.", null); }
        string body;
        using (response) body = await response.Content.ReadAsStringAsync(ct);

        if (response.IsSuccessStatusCode)
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // A success reply without a string state changes nothing and simply returns the
            // current status.
            if (root.TryGetProperty("state", out var state) && state.ValueKind == JsonValueKind.String)
            {
                var approved = state.GetString() == "approved";
                JsonElement tk = default;
                // Approval needs a non-empty string token from the site and a non-empty token
                // already held in settings; if either is missing the link stays unresolved and the
                // call fails.
                if (approved && (!root.TryGetProperty("token", out tk) || tk.ValueKind != JsonValueKind.String ||
                    string.IsNullOrEmpty(tk.GetString()) || string.IsNullOrEmpty(s.Token)))
                    throw new ValidationException("Il sito ha approvato ma non ha fornito un token di collegamento.");
                long newVersion = 0;
                if (approved) newVersion = LinkVersion(root);
                // Any state other than approved resolves the link as not approved, with nulls for
                // token, link id and device; the current link id and version are always passed,
                // and newVersion stays 0 unless approved with a version.
                _store.Resolve(approved, approved ? tk.GetString() : null, approved ? s.LinkId : null,
                    approved ? s.DeviceName : null, s.LinkId, s.LinkVersion, newVersion);
                _system.Log("info", "site-sync", s.SiteUrl,
                    approved ? "Collegamento al sito approvato" : "Collegamento al sito non approvato",
                    null, principal.OperatorId, null);
            }
        }
        else if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new ValidationException("Richiesta di collegamento non approvata o scaduta.");
        else throw new ValidationException("Stato di collegamento non verificabile.");
        return Status();
    }

    /// <summary>Preparazione, spedizione e conciliazione attraversano sempre la stessa Outbox.</summary>
    public async Task<SiteSyncSendResultDto> SendAsync(long? operatorId, CancellationToken ct)
    {
        // Zero-timeout wait: a running send or retry makes this fail at once, and since the throw
        // comes before the try, Release runs only after a successful acquire.
        if (!await Gate.WaitAsync(0, ct))
            throw new ConcurrencyException("Invio al sito già in corso.", null);
        try
        {
            var s = _store.Get();
            if (s.Status != "approved" || s.Token is null)
                throw new ValidationException("Collegamento non approvato.");
            // One outbox job per link version is worked on: a pending job is resent as-is, while
            // any other active state blocks new snapshots until it is handled through the queue.
            var active = _outbox.Active(s.LinkVersion);
            if (active is not null && active.State != "pending")
                throw new ConcurrencyException("È presente un invio in corso o con esito incerto: usare la coda per verificarlo.", null);
            if (active is null)
            {
                // A new snapshot is built only when no job is active.
                var snapshot = _store.Build();
                // An invalid snapshot is recorded as a failed send with code 0 and never enters
                // the outbox; the reason quotes at most the first three errors and the result
                // carries no outbox id.
                if (snapshot.Preview.Errors.Count > 0)
                {
                    var reason = "Istantanea non valida, non inviata: " + string.Join(" ", snapshot.Preview.Errors.Take(3));
                    _store.RecordSend(snapshot.Snapshot.Revision, snapshot.Preview.Products, snapshot.Preview.Stock, 0, false, reason, operatorId, s.LinkVersion);
                    return new SiteSyncSendResultDto(false, 0, snapshot.Snapshot.Revision, snapshot.Preview.Products, snapshot.Preview.Stock, reason, null);
                }
                active = _outbox.Prepare(snapshot, s, operatorId);
            }
            // Claim gets the job's own version as the expected one and false as the retry flag;
            // RetryAsync passes the caller's expected version and true instead.
            return await Transmit(_outbox.Claim(active.Id, active.Version, false, s.LinkVersion), s, operatorId, ct);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Admin-only manual resend of a chosen outbox job, under the same gate as SendAsync and with
    /// the current link version handed to Claim.
    /// </summary>
    public async Task<SiteSyncSendResultDto> RetryAsync(long id, SiteSyncRetryRequest request, Principal principal, CancellationToken ct)
    {
        principal.Require(Permission.SiteSettingsEdit);
        if (!principal.IsAdmin) throw new ForbiddenException("Tentativo riservato all'amministratore.");
        if (!await Gate.WaitAsync(0, ct))
            throw new ConcurrencyException("Invio già in corso.", null);
        try
        {
            var s = _store.Get();
            if (s.Status != "approved" || s.Token is null)
                throw new ValidationException("Collegamento non approvato.");
            return await Transmit(_outbox.Claim(id, request.ExpectedVersion, true, s.LinkVersion), s, principal.OperatorId, ct);
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Posts the claimed job's JSON with the link's bearer token to the job's own site URL, maps
    /// the reply to an outbox state and passes it to Finish, whose returned row supplies the
    /// revision, counts and id of the result.
    /// </summary>
    private async Task<SiteSyncSendResultDto> Transmit(SiteSyncOutboxStore.Dispatch dispatch,
        SiteSyncStore.Settings settings, long? operatorId, CancellationToken ct)
    {
        var job = dispatch.Job;
        int code;
        string state, msg;
        try
        {
            using var c = Client();
            using var r = new HttpRequestMessage(HttpMethod.Post, job.SiteUrl + "/api/elravia-sync");
            r.Content = new StringContent(dispatch.Json, Encoding.UTF8, "application/json");
            r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.Token);
            using var response = await c.SendAsync(r, ct);
            var responseBody = await response.Content.ReadAsStringAsync(ct);
            code = (int)response.StatusCode;
            // Solo una conferma DTO valida chiude il giro; il resto resta da conciliare.
            switch (response.StatusCode)
            {
                // A 200 is confirmed only when its body acknowledges this job's revision; any
                // other 200 body leaves the job uncertain.
                case HttpStatusCode.OK:
                var confirmed = ValidAcknowledgement(responseBody, job.Revision);
                state = confirmed ? "confirmed" : "uncertain";
                msg = confirmed
                    ? $"Confermata revisione {job.Revision}: {job.Products} prodotti, {job.Stock} giacenze."
                    : "Risposta 200 senza conferma della revisione: esito incerto, payload conservato.";
                    break;
                case HttpStatusCode.Conflict:
                    state = "uncertain";
                    msg = "409: revisione già presente o più vecchia. Il contratto non conferma quale payload sia sul sito: riconciliare l'invio.";
                    break;
                case HttpStatusCode.Unauthorized:
                    // 401 and 400 reject the job only while Attempts is at most 1; for example, a
                    // retry with Attempts 2 answered by 400 ends uncertain instead.
                    state = job.Attempts > 1 ? "uncertain" : "rejected"; msg = "401: collegamento revocato o scaduto."; break;
                case HttpStatusCode.BadRequest:
                    state = job.Attempts > 1 ? "uncertain" : "rejected"; msg = "400: il sito ha rifiutato il payload conservato."; break;
                default:
                    state = "uncertain";
                    msg = $"Risposta HTTP {code} senza conferma: payload conservato per verifica.";
                    break;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            // Code 0 marks a reply that never arrived, including timeout and cancellation; the job
            // stays uncertain and nothing new is sent.
            code = 0; state = "uncertain";
            msg = "Connessione interrotta o risposta persa: esito incerto. Nessuna nuova revisione inviata automaticamente.";
        }
        // Every HTTP status and each caught transport failure reaches Finish; other exceptions
        // bypass it.
        var finished = _outbox.Finish(dispatch, code, state, msg, operatorId);
        return new SiteSyncSendResultDto(state == "confirmed", code, finished.Revision, finished.Products,
            finished.Stock, msg, finished.Id);
    }

    /// <summary>Invio automatico a intervallo, mai in arretrato: al massimo un giro per tick.</summary>
    public async Task AutoSendIfDueAsync(CancellationToken ct)
    {
        // This check and each condition below return early without sending or logging.
        if (Environment.GetEnvironmentVariable("ELRAVIA_UPDATE_PROBE") == "1") return;
        var s = _store.Get();
        if (!s.AutoEnabled || s.Status != "approved") return;
        var active = _outbox.Active(s.LinkVersion);
        if (active is not null && active.State != "pending") return; // incerto/rifiutato: intervento umano
        // A pending job whose generation time is more than ClockTolerance away from now, in either
        // direction since Duration is absolute, is left alone.
        if (active is not null &&
            (_clock.UtcNow - Iso.Parse(active.GeneratedAt)).Duration() > SiteSyncValidator.ClockTolerance)
            return;
        // The interval counts from the last attempt, or from the last send when no attempt is
        // recorded: with 15 minutes and an attempt 10 minutes ago the tick returns, at 16 it
        // sends. A missing or unparseable time does not block.
        if ((s.LastAttemptAt ?? s.LastSentAt) is { } attempted && Iso.TryParse(attempted, out var dt) &&
            _clock.UtcNow - dt < TimeSpan.FromMinutes(s.IntervalMinutes)) return;
        // Sends without an operator id; a concurrent send is ignored, validation failures are
        // logged as warnings, and other exceptions reach the caller.
        try { await SendAsync(null, ct); }
        catch (ConcurrencyException) { /* invio manuale in corso */ }
        catch (ValidationException ex) { _system.Log("warn", "site-sync", "auto", ex.Message, null, null, null); }
    }

    // --- Intermediario gestionale ↔ sito: lettura e configurazione ---

    public async Task<(int Code, string Body)> SiteAdminAsync(string scope, JsonElement? body,
        Principal principal, CancellationToken ct)
    {
        // The scope picks the permission; an unknown scope throws inside the switch, before any
        // permission check.
        principal.Require(scope switch
        {
            "quotes" => Permission.SiteQuotesEdit,
            "site_settings" => Permission.SiteSettingsEdit,
            "supplier_inbox" => Permission.SuppliersEdit,
            _ => throw new ValidationException("Funzione sito non valida.")
        });
        // A body means a write, so supplier_inbox stays read-only by refusing any body.
        if (scope == "supplier_inbox" && body is not null)
            throw new ValidationException("La ricezione listini è di sola consultazione dal gestionale.");
        var s = _store.Get();
        if (s.Status != "approved" || s.Token is null)
            throw new ValidationException("Collegare prima il sito da Impostazioni → Sito web.");
        // Outgoing bodies are capped at 2,000,000 UTF-8 bytes of their raw JSON text.
        if (body is { } b && Encoding.UTF8.GetByteCount(b.GetRawText()) > 2_000_000)
            throw new ValidationException("Configurazione troppo grande.");
        using var c = Client();
        // GET without a body, POST with one, to admin/ plus the scope; the operator id goes in a
        // header written with invariant digits.
        using var r = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post,
            s.SiteUrl + "/api/elravia-sync/admin/" + scope);
        r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", s.Token);
        r.Headers.Add("X-Elravia-Operator", principal.OperatorId.ToString(CultureInfo.InvariantCulture));
        if (body is { } value) r.Content = JsonBody(value);
        using var response = await c.SendAsync(r, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        // This cap counts characters of the decoded text, not bytes, and applies after the whole
        // body has been read.
        if (text.Length > 4_000_000) throw new ValidationException("Risposta del sito troppo grande.");
        // The body is parsed only to prove it is JSON: non-JSON fails whatever the status, while
        // valid JSON is returned raw with the status code, errors included.
        try { using var _ = JsonDocument.Parse(text); }
        catch (JsonException)
        { throw new ValidationException("Il sito non ha risposto con dati validi. Verificare il collegamento e Cloudflare Access."); }
        // Only writes are logged, as warn when the site answered with a non-success status.
        if (body is not null)
            _system.Log(response.IsSuccessStatusCode ? "info" : "warn", "site-admin", scope,
                $"Modifica sito: HTTP {(int)response.StatusCode}", null, principal.OperatorId, null);
        return ((int)response.StatusCode, text);
    }

    // StringContent porta con sé il Content-Type JSON.
    private static StringContent JsonBody(object value) => new(
        JsonSerializer.Serialize(value, SiteSyncValidator.Json), Encoding.UTF8, "application/json");

    /// <summary>Conferma 200: ok vero e revisione attesa.</summary>
    private static bool ValidAcknowledgement(string body, long expectedRevision)
    {
        // With expected revision 42, {"ok":true,"revision":42} passes; "ok":1, "revision":"42",
        // another number, a non-object root or malformed JSON all give false.
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True &&
                   root.TryGetProperty("revision", out var rev) && rev.ValueKind == JsonValueKind.Number &&
                   rev.TryGetInt64(out var value) && value == expectedRevision;
        }
        catch (JsonException) { return false; }
    }

    private static string ErrorMessage(HttpStatusCode status, string body)
    {
        return $"HTTP {(int)status}";
    }
}

/// <summary>Eventuale invio automatico: tick ogni minuto, il servizio decide se e' tempo.</summary>
public sealed class SiteSyncBackgroundService(SiteSyncService sync,
    Microsoft.Extensions.Logging.ILogger<SiteSyncBackgroundService> logger)
    : Microsoft.Extensions.Hosting.BackgroundService
{
    private SiteSyncService _sync = sync;
    private Microsoft.Extensions.Logging.ILogger<SiteSyncBackgroundService> _logger = logger;

    /// <summary>
    /// Waits 30 seconds, then calls AutoSendIfDueAsync once a minute until stopped; the service
    /// decides whether a tick actually sends.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // ContinueWith swallows the delay's cancellation, so stopping during a wait ends the loop
        // through the while check instead of an exception.
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken)
            .ContinueWith(static _ => { }, TaskScheduler.Default);
        while (!stoppingToken.IsCancellationRequested)
        {
            // Failures are logged and the loop goes on; an OperationCanceledException is not
            // caught and ends ExecuteAsync.
            try { await _sync.AutoSendIfDueAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { _logger.LogWarning(ex, "Invio automatico al sito non riuscito"); }
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken)
                .ContinueWith(static _ => { }, TaskScheduler.Default);
        }
    }
}
