/*
 * Keeps a background loop that listens to a Server-Sent Events change stream and raises
 * ChangeReceived on the UI thread for each change. Before each connection attempt it asks the
 * server for changes newer than the highest sequence number seen, so events missed while
 * disconnected are delivered first. The sequence number is shared between the catch-up request and
 * the stream parser. Failed connections mark the session offline and retry with a growing delay.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.Infrastructure;

/// <summary>
/// Realtime change notifications via Server-Sent Events, with a polling catch-up of missed changes
/// before every (re)connection.
/// </summary>
public sealed class RealtimeService : IDisposable
{
    private readonly ApiClient _api;
    private readonly SessionService _session;
    private readonly DiagnosticsService _diagnostics;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Highest change sequence seen so far. It stays 0 until a hello or change event arrives, and
    /// while it is 0 no catch-up request is made.
    /// </summary>
    private long _lastSeq;

    public RealtimeService(ApiClient api, SessionService session, DiagnosticsService diagnostics)
    {
        _api = api;
        _session = session;
        _diagnostics = diagnostics;
    }

    public event EventHandler<ChangeEventDto>? ChangeReceived;

    public void Start()
    {
        // Cancels any loop already running, so at most one loop is driven by _cts.
        Stop();
        // The local copy is captured for the loop, so a later Stop that nulls _cts still leaves
        // this loop with a token it can observe.
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Run(() => RunAsync(cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Retry delay after a failure. It doubles on each failure up to 30 seconds (2, 4, 8, 16,
        // 30) and returns to 2 after a successful connection.
        var delay = TimeSpan.FromSeconds(2);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Catch-up runs before the stream opens. A failure here goes to the same retry
                // path as a stream failure.
                await PollMissedAsync(ct);
                using var request = _api.Build(HttpMethod.Get, "api/v1/changes/stream");
                request.Headers.Accept.ParseAdd("text/event-stream");
                // ResponseHeadersRead returns as soon as the headers arrive, so the body can be
                // read as an open-ended stream.
                using var response = await _api.SendCore(request, ct, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                Dispatch(() => _session.MarkOnline());
                delay = TimeSpan.FromSeconds(2);
                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var reader = new StreamReader(stream);
                string? eventName = null;
                var data = new StringBuilder();
                while (!ct.IsCancellationRequested)
                {
                    // A null line means the server closed the stream. The outer loop then
                    // reconnects at once with no delay, because no exception was raised.
                    var line = await reader.ReadLineAsync(ct);
                    if (line is null)
                    {
                        break; // stream ended
                    }
                    if (line.StartsWith("event:", StringComparison.Ordinal))
                    {
                        eventName = line[6..].Trim();
                    }
                    else if (line.StartsWith("data:", StringComparison.Ordinal))
                    {
                        // When an event has several data lines, they are joined with no separator
                        // after each one is trimmed.
                        data.Append(line[5..].Trim());
                    }
                    else if (line.Length == 0)
                    {
                        if (eventName == "change" && data.Length > 0)
                        {
                            var change = System.Text.Json.JsonSerializer.Deserialize<ChangeEventDto>(data.ToString(), ApiClient.Json);
                            if (change is not null)
                            {
                                _lastSeq = Math.Max(_lastSeq, change.Seq);
                                Dispatch(() => ChangeReceived?.Invoke(this, change));
                            }
                        }
                        else if (eventName == "hello" && data.Length > 0)
                        {
                            using var hello = System.Text.Json.JsonDocument.Parse(data.ToString());
                            // The hello sequence is only taken on a first connection. After that
                            // the client keeps its own number, so catch-up covers any gap.
                            if (hello.RootElement.TryGetProperty("seq", out var seqElement) && _lastSeq == 0)
                            {
                                _lastSeq = seqElement.GetInt64();
                            }
                        }
                        eventName = null;
                        data.Clear();
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Dispatch(() => _session.MarkOffline("Connessione in tempo reale interrotta: riconnessione…"));
                _diagnostics.Local("realtime", ex.Message);
                try
                {
                    await Task.Delay(delay, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                // The Math.Min cap stops the backoff from growing past 30 seconds.
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30));
            }
        }
    }

    private async Task PollMissedAsync(CancellationToken ct)
    {
        if (_lastSeq == 0)
        {
            return;
        }
        // Changes returned here go through the same dispatch path as streamed ones and advance
        // _lastSeq the same way.
        var changes = await _api.GetAsync<List<ChangeEventDto>>($"api/v1/changes?since={_lastSeq}", ct);
        foreach (var change in changes)
        {
            _lastSeq = Math.Max(_lastSeq, change.Seq);
            Dispatch(() => ChangeReceived?.Invoke(this, change));
        }
    }

    private static void Dispatch(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // The action runs inline when there is no WPF application or the caller is already on the
        // UI thread. Otherwise it is queued at Background priority and does not wait.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action, DispatcherPriority.Background);
        }
    }

    public void Dispose() => Stop();
}
