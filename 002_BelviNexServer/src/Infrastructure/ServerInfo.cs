/*
 * Exposes the server version read from assembly metadata, the minimum client version and the
 * process start time.
 */
using System.Reflection;

namespace BelviNex.Server.Infrastructure;

/// <summary>Versione del binario server.</summary>
public static class ServerInfo
{
    /// <summary>
    /// Anything after '+' is dropped, and a missing attribute gives "0.0.0".
    /// </summary>
    public static readonly string Version =
        typeof(ServerInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0]
        ?? "0.0.0";

    public const string MinimumClientVersion = "0.1.0";

    public static readonly DateTimeOffset StartedAt = DateTimeOffset.UtcNow;
}
