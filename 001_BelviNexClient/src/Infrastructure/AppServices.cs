/*
 * Holds the client's shared services, which arrive through the constructor, and builds the
 * automatic label queue from several of them. It also caches the server's settings dictionary.
 * ServerSettingsAsync fills that cache, SettingAsync reads single values from it and deserialises
 * them, and CompanyAsync turns the "company" value into a CompanyInfo. The cache is reused until a
 * caller passes refresh or calls InvalidateServerSettings.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using BelviNex.Core.Contracts;
using BelviNex.Printing;
using static BelviNex.Printing.PrintDocuments;

namespace BelviNex.Client.Infrastructure;

public sealed class AppServices
{
    /// <summary>
    /// Cached server settings; null means not loaded yet, and the next ServerSettingsAsync call
    /// then fetches them.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _serverSettings;

    public AppServices(ApiClient api, SessionService session, Notifier notifier, NavigationService navigation, DiagnosticsService diagnostics, ClientSettings settings, RealtimeService realtime, PrintingService printing, UpdateAgent updates, ThemeService themes)
    {
        Api = api;
        Session = session;
        Notifier = notifier;
        Navigation = navigation;
        Diagnostics = diagnostics;
        Settings = settings;
        Realtime = realtime;
        Printing = printing;
        Updates = updates;
        // The label queue is created here rather than injected, so it shares the same api,
        // session, settings, printing, notifier and update instances as this object.
        AutomaticLabels = new AutomaticLabelQueue(api, session, settings, printing, notifier, updates);
        Themes = themes;
    }

    public ApiClient Api { get; }
    public SessionService Session { get; }
    public Notifier Notifier { get; }
    public NavigationService Navigation { get; }
    public DiagnosticsService Diagnostics { get; }
    public ClientSettings Settings { get; }
    public RealtimeService Realtime { get; }
    public PrintingService Printing { get; }
    public UpdateAgent Updates { get; }
    public AutomaticLabelQueue AutomaticLabels { get; }
    public ThemeService Themes { get; }

    public async Task<IReadOnlyDictionary<string, string>> ServerSettingsAsync(bool refresh = false, CancellationToken ct = default)
    {
        // Fetches from the settings endpoint only when nothing is cached or a refresh is asked
        // for; otherwise the earlier dictionary is returned as is.
        if (_serverSettings is null || refresh)
        {
            var response = await Api.GetAsync<SettingsDto>("api/v1/settings", ct);
            _serverSettings = response.Values;
        }
        return _serverSettings;
    }

    public void InvalidateServerSettings() => _serverSettings = null;

    /// <summary>Returns a server setting deserialised into T, or default when missing.</summary>
    public async Task<T?> SettingAsync<T>(string key, CancellationToken ct = default)
    {
        var values = await ServerSettingsAsync(false, ct);
        // A missing or blank value gives default(T), such as null for a reference type or 0 for
        // int.
        if (!values.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw)) return default;
        // Values are held as JSON text, so raw "5" read as int gives 5; if parsing fails and T is
        // string, the raw text is returned unchanged (for example an unquoted abc), otherwise
        // default.
        try { return JsonSerializer.Deserialize<T>(raw, ApiClient.Json); }
        catch (JsonException) { return typeof(T) == typeof(string) ? (T)(object)raw! : default; }
    }

    public async Task<CompanyInfo> CompanyAsync(CancellationToken ct = default)
    {
        var c = await SettingAsync<CompanySetting>("company", ct);
        // With no company setting the name falls back to "ELRAVIA"; the address joins Address, Zip
        // and City with single spaces and skips blank parts, so "Via Roma 1", "", "Milano" gives
        // "Via Roma 1 Milano".
        return new CompanyInfo(c?.Name ?? "ELRAVIA", string.Join(" ", new[] { c?.Address, c?.Zip, c?.City }.Where(s => !string.IsNullOrWhiteSpace(s))),
            c?.Phone ?? "", c?.VatNumber ?? "", c?.Website);
    }

    /// <summary>
    /// Shape the "company" setting is deserialised into, using the ApiClient.Json serializer
    /// options.
    /// </summary>
    public sealed record CompanySetting(string Name, string VatNumber, string TaxCode, string Address, string Zip, string City, string Province, string Country, string Phone, string Email, string Website);

}
