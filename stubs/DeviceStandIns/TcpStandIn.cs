using System.Net;
using System.Net.Sockets;

namespace DeviceStandIns;

/// <summary>Loopback-only TCP listener shared by the device stand-ins: each accepted connection is
/// served on its own task until the peer closes it or the stand-in stops.</summary>
public abstract class TcpStandIn : IDisposable
{
    private TcpListener? _listener;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Port actually bound (the chosen one when Start got 0).</summary>
    public int Port { get; private set; }

    public void Start(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync(_listener, _stop.Token);
    }

    public void Stop()
    {
        _stop.Cancel();
        _listener?.Stop();
    }

    public void Dispose() => Stop();

    protected abstract Task ServeAsync(NetworkStream stream, CancellationToken ct);

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                    try { await ServeAsync(client.GetStream(), ct); }
                    catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
            });
        }
    }

    /// <summary>Reads one byte; null when the peer closed the connection.</summary>
    protected static async Task<byte?> ReadByteAsync(NetworkStream stream, CancellationToken ct)
    {
        var one = new byte[1];
        return await stream.ReadAsync(one, ct) == 0 ? null : one[0];
    }
}
