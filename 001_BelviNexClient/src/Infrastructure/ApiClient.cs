/*
 * Sends requests to the office server and turns failed answers into ApiException. Each public
 * helper goes through the private SendAsync. SendAsync builds the request with Build, sends it
 * through SendCore under a per-call timeout, and maps transport failures and non-success statuses
 * to ApiException. ReadAsync then deserializes the body and disposes the response. The server
 * address and terminal token are read from the settings on every Build, so a changed setting
 * applies to the next request, while SessionToken stays as the caller last set it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.Infrastructure;

/// <summary>
/// Client HTTP verso il server dell'ufficio: ogni richiesta porta il token della postazione
/// (letto dalle impostazioni a ogni chiamata, cambia con l'abbinamento), il token di sessione e la
/// versione del client; le risposte di errore diventano <see cref="ApiException"/>.
/// </summary>
public sealed class ApiClient
{
    /// <summary>Same naming as the server: camelCase, numbers also accepted as strings.</summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    private readonly ClientSettings _settings;
    /// <summary>
    /// The HttpClient timeout is infinite because SendCore enforces each call's own limit with
    /// CancelAfter; otherwise HttpClient's default of 100 seconds would cut the ten-minute uploads
    /// and downloads short.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public ApiClient(ClientSettings settings) => _settings = settings;

    public string? SessionToken { get; set; }

    /// <summary>Server address taken from the settings at call time; null when not configured.</summary>
    public Uri? BaseAddress => Uri.TryCreate(_settings.Machine.ServerUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>Raised on every 401 answer.</summary>
    public event EventHandler? Unauthorized;

    public async Task<T> GetAsync<T>(string path, CancellationToken ct = default)
        => await ReadAsync<T>(await SendAsync(HttpMethod.Get, path, null, ct), ct);

    /// <summary>Reads every page of a paged list (<c>page=1,2,…</c>) and returns them as one page.</summary>
    public async Task<Page<T>> GetAllPagesAsync<T>(string path, CancellationToken ct = default)
    {
        var items = new List<T>();
        // A path that already carries a query string gets the page parameter appended with '&'
        // instead of starting a new query.
        var separator = path.Contains('?') ? "&" : "?";
        for (var number = 1; ; number++)
        {
            var page = await GetAsync<Page<T>>($"{path}{separator}page={number}", ct);
            items.AddRange(page.Items);
            // Paging stops at an empty page or once the collected count reaches the reported
            // Total. For example, with Total 45 and pages of 20, the requests return 20, 40 and
            // then 45 items, and the loop stops after the third request. The merged result is
            // built from the items, the last Total, 1 and the collected count.
            if (page.Items.Count == 0 || items.Count >= page.Total)
                return new Page<T>(items, page.Total, 1, items.Count);
        }
    }

    /// <summary>
    /// Any error has already been thrown by SendAsync, so the successful response is disposed
    /// without reading its body.
    /// </summary>
    public async Task PostAsync(string path, object? body = null, CancellationToken ct = default)
        => (await SendAsync(HttpMethod.Post, path, JsonBody(body), ct)).Dispose();

    public async Task<T> PostAsync<T>(string path, object? body = null, CancellationToken ct = default)
        => await ReadAsync<T>(await SendAsync(HttpMethod.Post, path, JsonBody(body), ct), ct);

    public async Task PutAsync(string path, object? body = null, CancellationToken ct = default)
        => (await SendAsync(HttpMethod.Put, path, JsonBody(body), ct)).Dispose();

    public async Task<T> PutAsync<T>(string path, object? body = null, CancellationToken ct = default)
        => await ReadAsync<T>(await SendAsync(HttpMethod.Put, path, JsonBody(body), ct), ct);

    public async Task<byte[]> DownloadAsync(string path, CancellationToken ct = default)
    {
        // Uses a ten-minute limit instead of the 30-second default; the response is disposed after
        // its bytes are read.
        using var response = await SendAsync(HttpMethod.Get, path, null, ct, TimeSpan.FromMinutes(10));
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>Sends a body already serialized (JSON text, XML, plain text) with optional extra headers.</summary>
    public async Task<T> SendRawAsync<T>(HttpMethod method, string path, string body, string contentType = "application/json",
        IDictionary<string, string>? headers = null, CancellationToken ct = default)
    {
        var content = new StringContent(body, Encoding.UTF8);
        // The charset is declared as utf-8 to match the Encoding.UTF8 used to encode the body.
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType) { CharSet = "utf-8" };
        return await ReadAsync<T>(await SendAsync(method, path, content, ct, null, headers), ct);
    }

    /// <summary>Attachment upload: <c>PUT api/v1/attachments?refType=&amp;refId=&amp;fileName=</c> with the raw bytes.</summary>
    public async Task<AttachmentDto> UploadAsync(string refType, long refId, string fileName, Stream content,
        string? contentType = null, CancellationToken ct = default)
    {
        var body = new StreamContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? "application/octet-stream");
        // refType and fileName are escaped for the query string; refId is numeric and needs no
        // escaping.
        var path = $"api/v1/attachments?refType={Uri.EscapeDataString(refType)}&refId={refId}&fileName={Uri.EscapeDataString(fileName)}";
        return await ReadAsync<AttachmentDto>(await SendAsync(HttpMethod.Put, path, body, ct, TimeSpan.FromMinutes(10)), ct);
    }

    /// <summary>Multipart form with a single file.</summary>
    public Task<T> UploadFormAsync<T>(string path, string fileName, Stream content, string contentType = "application/octet-stream",
        CancellationToken ct = default)
        => PostMultipartAsync<T>(path, [("file", fileName, content, contentType)], ct);

    /// <summary>Raw body sent with PUT.</summary>
    public async Task<T> UploadBinaryAsync<T>(string path, Stream content, string contentType = "application/octet-stream",
        CancellationToken ct = default)
    {
        var body = new StreamContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        return await ReadAsync<T>(await SendAsync(HttpMethod.Put, path, body, ct, TimeSpan.FromMinutes(10)), ct);
    }

    public async Task<T> PostMultipartAsync<T>(string path, IEnumerable<(string Name, string FileName, Stream Content, string ContentType)> parts,
        CancellationToken ct = default)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, fileName, content, contentType) in parts)
        {
            var part = new StreamContent(content);
            part.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            form.Add(part, name, fileName);
        }
        return await ReadAsync<T>(await SendAsync(HttpMethod.Post, path, form, ct, TimeSpan.FromMinutes(10)), ct);
    }

    /// <summary>Request with absolute address and the terminal, session and version headers.</summary>
    public HttpRequestMessage Build(HttpMethod method, string path)
    {
        var baseAddress = BaseAddress ?? throw new ApiException("Server non configurato.", isNetwork: true);
        var request = new HttpRequestMessage(method, new Uri(baseAddress, path));
        // The terminal header is sent only when a token is set; TryAddWithoutValidation skips the
        // header value checks.
        if (!string.IsNullOrEmpty(_settings.Machine.TerminalToken))
            request.Headers.TryAddWithoutValidation("X-Terminal-Token", _settings.Machine.TerminalToken);
        if (!string.IsNullOrEmpty(SessionToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionToken);
        // AppInfo.Version has the build metadata after '+' already removed.
        request.Headers.TryAddWithoutValidation("X-Client-Version", AppInfo.Version);
        return request;
    }

    /// <summary>Sends the request and returns the response whatever its status; raises <see cref="Unauthorized"/> on 401.</summary>
    public async Task<HttpResponseMessage> SendCore(HttpRequestMessage request, CancellationToken ct,
        HttpCompletionOption option = HttpCompletionOption.ResponseContentRead, TimeSpan? timeout = null)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source cancels on either the caller's token or the timeout, which defaults to
        // 30 seconds.
        cts.CancelAfter(timeout ?? DefaultTimeout);
        var response = await _http.SendAsync(request, option, cts.Token);
        // The event fires here, before any status mapping, so subscribers see every 401, including
        // those from callers that use SendCore directly.
        if (response.StatusCode == HttpStatusCode.Unauthorized) Unauthorized?.Invoke(this, EventArgs.Empty);
        return response;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken ct,
        TimeSpan? timeout = null, IDictionary<string, string>? headers = null)
    {
        // Disposing the request also disposes its content, so the content objects passed in are
        // released when this method returns; the response outlives the request.
        using var request = Build(method, path);
        request.Content = content;
        // Extra headers are added after Build, so a name that is already present gets a second
        // value instead of replacing the first.
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);
        HttpResponseMessage response;
        try
        {
            response = await SendCore(request, ct, HttpCompletionOption.ResponseContentRead, timeout);
        }
        catch (HttpRequestException ex)
        {
            throw new ApiException("Server non raggiungibile: " + ex.Message, isNetwork: true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation while the caller's token is still live can only come from CancelAfter,
            // so it is reported as a timeout; the caller's own cancellation propagates unchanged.
            throw new ApiException("Il server non ha risposto in tempo.", isNetwork: true);
        }
        // A successful response is returned undisposed, and the caller becomes responsible for
        // disposing it.
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            ApiError? error = null;
            // The error body is read as ApiError. Only JsonException and NotSupportedException
            // (for example, a non-JSON body) are ignored; anything else propagates.
            try { error = await response.Content.ReadFromJsonAsync<ApiError>(Json, ct); }
            catch (Exception e) when (e is JsonException or NotSupportedException) { }
            var status = (int)response.StatusCode;
            // Without a usable server message the status is shown instead. For example, a 502 with
            // an HTML body gives "Errore del server (502)."
            throw new ApiException(string.IsNullOrWhiteSpace(error?.Error) ? $"Errore del server ({status})." : error.Error,
                status, error?.Errors, error?.Code);
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        using (response)
        {
            // An empty body (204, Created without content) gives the default value.
            var text = await response.Content.ReadAsStringAsync(ct);
            // An empty or whitespace body returns default(T), which is null for reference types
            // and 0 for numbers. A JSON null literal also deserializes to the default.
            return string.IsNullOrWhiteSpace(text) ? default! : JsonSerializer.Deserialize<T>(text, Json)!;
        }
    }

    /// <summary>
    /// Serializes with the runtime type of body, so properties of derived types are included; a
    /// null body sends no content at all.
    /// </summary>
    private static HttpContent? JsonBody(object? body) => body is null ? null : JsonContent.Create(body, body.GetType(), options: Json);
}

/// <summary>Error answered by the server (<see cref="ApiError"/>), or a network failure.</summary>
public sealed class ApiException : Exception
{
    public ApiException(string message, int? statusCode = null, IReadOnlyList<string>? errors = null, string? code = null, bool isNetwork = false)
        : base(message)
    {
        StatusCode = statusCode;
        // Errors is never null, so callers can enumerate it without checking.
        Errors = errors ?? [];
        Code = code;
        IsNetwork = isNetwork;
    }

    /// <summary>HTTP status; null for network failures and client-side checks.</summary>
    public int? StatusCode { get; }
    public IReadOnlyList<string> Errors { get; }
    public string? Code { get; }
    public bool IsNetwork { get; }
    /// <summary>
    /// True only for answers carrying HTTP 401; network failures have no StatusCode and are never
    /// unauthorized.
    /// </summary>
    public bool IsUnauthorized => StatusCode == 401;
    public bool IsForbidden => StatusCode == 403;
}
