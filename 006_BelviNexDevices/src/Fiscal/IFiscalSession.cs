/*
 * Transport for Form 200 commands: a disposable session that sends command strings and returns
 * their results.
 */
namespace BelviNex.Devices.Fiscal;

public interface IFiscalSession : IDisposable
{
    string Host { get; }
    int Port { get; }
    Task<FiscalCommandResult> SendAsync(string command, CancellationToken ct = default);
}

public sealed class FiscalProtocolException(string message) : Exception(message);
