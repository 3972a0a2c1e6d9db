using System.Reflection;

namespace BelviNex.Client.Infrastructure;

/// <summary>Version of this client, as released (build metadata after '+' dropped).</summary>
public static class AppInfo
{
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";
}
