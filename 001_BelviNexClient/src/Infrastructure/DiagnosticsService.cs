using System.IO;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.Infrastructure;

/// <summary>
/// Local-first diagnostics: everything can be written to a daily local log kept for two weeks, and
/// reporting to the server is best-effort so a diagnostics outage can never block operations.
/// </summary>
public sealed class DiagnosticsService
{
    private static readonly Lock FileLock = new();
    private readonly ApiClient _api;

    public DiagnosticsService(ApiClient api) => _api = api;

    /// <summary>Writes a local diagnostic line without requiring an API instance.</summary>
    public static void WriteLocal(string area, string message)
    {
        try
        {
            lock (FileLock)
            {
                Directory.CreateDirectory(ClientSettings.LogDirectory);
                var file = Path.Combine(ClientSettings.LogDirectory, $"client-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(file, $"{DateTime.Now:HH:mm:ss} [{area}] {message}{Environment.NewLine}");
                // Files untouched for 14 days are pruned on every write.
                foreach (var old in Directory.GetFiles(ClientSettings.LogDirectory, "client-*.log")
                    .Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-14)))
                {
                    File.Delete(old);
                }
            }
        }
        catch
        {
            // Diagnostics is never allowed to throw into operational code paths.
        }
    }

    public void Local(string area, string message) => WriteLocal(area, message);

    /// <summary>Best-effort report to the server; always also written locally.</summary>
    public async Task ReportAsync(string level, string area, string code, string message, string? details = null)
    {
        WriteLocal(area, $"{level}: {Sanitize(message)}");
        try
        {
            await _api.PostAsync("api/v1/diagnostics/events", new ClientDiagnosticRequest(
                level, area, code, Sanitize(message), details is null ? null : Sanitize(details)));
        }
        catch (ApiException)
        {
            // swallowed by design
        }
    }

    /// <summary>Masks long hexadecimal strings that look like tokens before a diagnostic is sent.</summary>
    public static string Sanitize(string text)
    {
        // Hex runs of 32 or more characters are masked, on word boundaries only.
        return System.Text.RegularExpressions.Regex.Replace(text, @"\b[A-Fa-f0-9]{32,}\b", "«token»");
    }

    public static IReadOnlyList<string> LocalLogFiles() =>
        !Directory.Exists(ClientSettings.LogDirectory)
            ? new List<string>()
            : Directory.GetFiles(ClientSettings.LogDirectory, "client-*.log").OrderByDescending(f => f).ToList();
}
