using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ShopWebsite;

/// <summary>
/// STAND-IN, not the shop's website: an HTTPS server on 127.0.0.1 playing the site side of the
/// BelviNex link, i.e. the /api/elravia-sync/... routes that SiteSyncService, RepairTrackingService
/// and SupplierSiteService call with the link's bearer token. It keeps in memory what it is sent and
/// answers from that:
///  - pairing: POST pair opens a request (link_id) that the site's administrator approves or rejects
///    (POST /site-admin/pairings/{id}/approve|reject); pair/status gives the token once approved and
///    no state while the request waits; an unknown or expired request is 401. The administrator can
///    stop new requests (POST /site-admin/pairing/close, then 403) and allow them again (.../open);
///  - product/stock snapshots: kept only with a newer revision (else 409) generated within ten minutes
///    of the site's clock (else 400); the last one is at GET /site-admin/snapshot;
///  - admin pages quotes and site_settings, saved only against the revision read (else 409), and the
///    supplier inbox: PDFs suppliers upload (POST /site-admin/supplier-inbox?filename=...);
///  - repair statuses, served back to the customer holding the link token
///    (/stato-riparazione#token, JSON at GET /stato-riparazione/api?token=...);
///  - the published supplier catalogue, whose public prices it serves back.
/// Its certificate is self-signed for 127.0.0.1, written as PEM (key beside it, ".key") and reused on
/// the next start: the server trusts it when started with SSL_CERT_FILE pointing at that file.
/// </summary>
public sealed class ShopWebsiteStandIn : IAsyncDisposable
{
    private sealed class Link
    {
        public required string Id { get; init; }
        public required string DeviceName { get; init; }
        public required DateTimeOffset ExpiresAt { get; init; }
        public string State { get; set; } = "pending";
        public string? Token { get; set; }
    }
    private sealed record InboxFile(Guid Id, string Sender, string Subject, string Filename, string ContentType, byte[] Bytes, long ReceivedAt);
    private sealed record Repair(long Revision, string TokenHash, bool Revoked, string ExpiresAt, JsonElement Data);

    private static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ClockWindow = TimeSpan.FromMinutes(10);
    /// <summary>Admin page scope → name of the field holding its document.</summary>
    private static readonly Dictionary<string, string> AdminFields = new() { ["quotes"] = "config", ["site_settings"] = "settings" };
    private const string StatusPage = """
        <!doctype html><meta charset="utf-8"><title>Stato riparazione</title><pre id="s">Caricamento...</pre>
        <script>fetch('/stato-riparazione/api?token='+encodeURIComponent(location.hash.slice(1))).then(r=>r.json())
        .then(j=>document.getElementById('s').textContent=JSON.stringify(j,null,2))</script>
        """;

    private readonly object _gate = new();
    private readonly Dictionary<string, Link> _links = [];
    private readonly Dictionary<string, (long Revision, JsonElement Value)> _adminPages = new()
    {
        ["quotes"] = (1, JsonSerializer.SerializeToElement(new { tradeDeductionCents = 0, cashDeductionCents = 0, sourceUpdatedAt = "", quotes = Array.Empty<object>(), rules = Array.Empty<object>() })),
        ["site_settings"] = (1, JsonSerializer.SerializeToElement(new { orderWhatsapp = "", footerText = "" })),
    };
    private readonly List<InboxFile> _inbox = [];
    private readonly Dictionary<string, Repair> _repairs = [];
    private WebApplication? _app;

    public ShopWebsiteStandIn(string certificatePath)
    {
        CertificatePath = Path.GetFullPath(certificatePath);
        var keyPath = CertificatePath + ".key";
        if (!File.Exists(CertificatePath) || !File.Exists(keyPath))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
            File.WriteAllText(CertificatePath, created.ExportCertificatePem());
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        }
        Certificate = X509Certificate2.CreateFromPemFile(CertificatePath, keyPath);
    }

    public X509Certificate2 Certificate { get; }
    public string CertificatePath { get; }
    public int Port { get; private set; }
    public string Url => $"https://127.0.0.1:{Port}";
    /// <summary>The last snapshot the site kept.</summary>
    public JsonElement? Snapshot { get; private set; }
    /// <summary>The last supplier catalogue the site kept.</summary>
    public JsonElement? SupplierCatalog { get; private set; }
    /// <summary>Whether the site accepts new pairing requests.</summary>
    public bool PairingOpen { get; set; } = true;
    /// <summary>Every request received, as "METHOD /path".</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>Starts listening (0 picks a free port); state survives a stop and a new start.</summary>
    public async Task StartAsync(int port = 0)
    {
        if (_app is not null) return;
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostLifetime, NoSignals>();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(Certificate)));
        var app = builder.Build();
        Map(app);
        await app.StartAsync();
        Port = new Uri(app.Urls.First()).Port;
        _app = app;
    }

    /// <summary>Stops listening: the site becomes unreachable until the next start.</summary>
    public async Task StopAsync()
    {
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>Leaves Ctrl+C and SIGTERM to the process that hosts the stand-in.</summary>
    private sealed class NoSignals : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private void Map(WebApplication app)
    {
        app.Use(async (context, next) => { Requests.Enqueue(context.Request.Method + " " + context.Request.Path); await next(); });

        // --- pairing (the gestionale asks, the site's administrator decides) ---
        app.MapPost("/api/elravia-sync/pair", (JsonElement body) =>
        {
            if (!PairingOpen) return Error(403, "Nuovi collegamenti disattivati dall'amministratore del sito.");
            var name = Text(body, "deviceName")?.Trim() ?? "";
            if (name.Length is 0 or > 80) return Error(400, "deviceName mancante o troppo lungo.");
            var link = new Link { Id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), DeviceName = name, ExpiresAt = DateTimeOffset.UtcNow + PairingLifetime };
            lock (_gate) _links[link.Id] = link;
            return Results.Json(new { link_id = link.Id, expires_in = (int)PairingLifetime.TotalSeconds }, statusCode: 201);
        });
        app.MapGet("/api/elravia-sync/pair/status", (string link_id) =>
        {
            lock (_gate)
            {
                if (!_links.TryGetValue(link_id, out var link) || (link.State == "pending" && link.ExpiresAt < DateTimeOffset.UtcNow))
                    return Error(401, "Richiesta di collegamento sconosciuta o scaduta.");
                return link.State switch
                {
                    "approved" => Results.Json(new { link_id = link.Id, state = link.State, token = link.Token }),
                    "pending" => Results.Json(new { link_id = link.Id, expires_in = (int)(link.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds }),
                    _ => Results.Json(new { link_id = link.Id, state = link.State }),
                };
            }
        });
        app.MapGet("/site-admin/pairings", () =>
        {
            lock (_gate) return Results.Json(_links.Values.Select(l => new { link_id = l.Id, deviceName = l.DeviceName, state = l.State }).ToArray());
        });
        app.MapPost("/site-admin/pairings/{id}/approve", (string id) => Decide(id, true));
        app.MapPost("/site-admin/pairings/{id}/reject", (string id) => Decide(id, false));
        app.MapPost("/site-admin/pairing/open", () => { PairingOpen = true; return Results.Json(new { pairingOpen = true }); });
        app.MapPost("/site-admin/pairing/close", () => { PairingOpen = false; return Results.Json(new { pairingOpen = false }); });

        // --- product/stock snapshot ---
        app.MapPost("/api/elravia-sync", (HttpRequest request, JsonElement body) =>
        {
            if (!Linked(request)) return Error(401, "Collegamento non valido o revocato.");
            if (Number(body, "revision") is not { } revision || revision <= 0 || Text(body, "generatedAt") is not { } generatedAt
                || !DateTimeOffset.TryParse(generatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var generated)
                || !IsArray(body, "products") || !IsArray(body, "stock"))
                return Error(400, "Istantanea non valida.");
            if ((generated - DateTimeOffset.UtcNow).Duration() > ClockWindow)
                return Error(400, "generatedAt fuori dalla finestra di dieci minuti del sito.");
            lock (_gate)
            {
                if (Snapshot is { } last && revision <= last.GetProperty("revision").GetInt64())
                    return Error(409, "Revisione già presente o più vecchia.");
                Snapshot = body.Clone();
            }
            return Results.Json(new { ok = true, revision });
        });
        app.MapGet("/site-admin/snapshot", () => Snapshot is { } s ? Results.Json(s) : Error(404, "Nessuna istantanea ricevuta."));

        // --- admin pages relayed by the gestionale ---
        app.MapGet("/api/elravia-sync/admin/{scope}", (string scope, HttpRequest request) =>
        {
            if (!Linked(request)) return Error(401, "Collegamento non valido o revocato.");
            if (scope == "supplier_inbox")
                lock (_gate) return Results.Json(new { items = _inbox.Select(Item).ToArray() });
            if (!AdminFields.TryGetValue(scope, out var field)) return Error(404, "Funzione sconosciuta.");
            lock (_gate) return AdminPage(scope, field);
        });
        app.MapPost("/api/elravia-sync/admin/{scope}", (string scope, HttpRequest request, JsonElement body) =>
        {
            if (!Linked(request)) return Error(401, "Collegamento non valido o revocato.");
            if (!AdminFields.TryGetValue(scope, out var field)) return Error(404, "Funzione sconosciuta o di sola lettura.");
            if (Number(body, "expectedRevision") is not { } expected || body.ValueKind != JsonValueKind.Object
                || !body.TryGetProperty(field, out var value) || value.ValueKind != JsonValueKind.Object)
                return Error(400, $"Servono expectedRevision e {field}.");
            lock (_gate)
            {
                if (_adminPages[scope].Revision != expected) return Error(409, "Modificato nel frattempo: ricaricare.");
                _adminPages[scope] = (expected + 1, value.Clone());
                return AdminPage(scope, field);
            }
        });

        // --- supplier inbox: suppliers upload, the gestionale downloads ---
        app.MapPost("/site-admin/supplier-inbox", async (HttpRequest request, string filename, string? sender, string? subject) =>
        {
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            if (buffer.Length == 0) return Error(400, "File vuoto.");
            var file = new InboxFile(Guid.NewGuid(), sender ?? "", subject ?? "", Path.GetFileName(filename),
                request.ContentType ?? "application/octet-stream", buffer.ToArray(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            lock (_gate) _inbox.Add(file);
            return Results.Json(Item(file), statusCode: 201);
        });
        app.MapGet("/api/elravia-sync/supplier-inbox/{id:guid}", (Guid id, HttpRequest request) =>
        {
            if (!Linked(request)) return Error(401, "Collegamento non valido o revocato.");
            InboxFile? file;
            lock (_gate) file = _inbox.FirstOrDefault(f => f.Id == id);
            return file is null ? Error(404, "File non trovato.") : Results.File(file.Bytes, file.ContentType, file.Filename);
        });

        // --- supplier catalogue ---
        app.MapPost("/api/elravia-sync/supplier-catalog", (HttpRequest request, JsonElement body) =>
        {
            if (!Linked(request)) return Error(401, "Collegamento non valido o revocato.");
            if (Number(body, "revision") is not { } revision || !IsArray(body, "products")
                || body.GetProperty("products").EnumerateArray().Any(p => Text(p, "site_product_id") is null || Number(p, "publicPriceCents") is not > 0))
                return Error(400, "Catalogo non valido.");
            lock (_gate)
            {
                if (SupplierCatalog is { } last && revision <= last.GetProperty("revision").GetInt64())
                    return Error(409, "Versione del catalogo già presente o più vecchia.");
                SupplierCatalog = body.Clone();
            }
            return Results.Json(new { ok = true, revision, products = body.GetProperty("products").GetArrayLength() });
        });
        app.MapGet("/api/elravia-sync/supplier-catalog", (HttpRequest request) =>
        {
            if (!Linked(request)) return Error(401, "Collegamento non valido o revocato.");
            var catalog = SupplierCatalog;
            var prices = catalog is { } c
                ? c.GetProperty("products").EnumerateArray().Select(p => new { id = Text(p, "site_product_id"), priceCents = Number(p, "publicPriceCents") }).ToArray()
                : [];
            return Results.Json(new { revision = catalog is { } k ? Number(k, "revision") : null, prices });
        });

        // --- repair statuses: published by the gestionale, read by the customer ---
        app.MapPost("/api/elravia-sync/repairs", (HttpRequest request, JsonElement body) =>
        {
            if (!Linked(request)) return Error(401, "Collegamento non valido o revocato.");
            if (Text(body, "repairKey") is not { } key || Text(body, "tokenHash") is not { Length: 64 } tokenHash
                || Number(body, "revision") is not { } revision || !body.TryGetProperty("revoked", out var revoked)
                || revoked.ValueKind is not (JsonValueKind.True or JsonValueKind.False) || Text(body, "expiresAt") is not { } expiresAt
                || !body.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return Error(400, "Stato riparazione non valido.");
            lock (_gate)
            {
                // The same revision again is a retry of what the site already holds.
                if (_repairs.TryGetValue(key, out var known) && revision < known.Revision)
                    return Error(409, "Revisione più vecchia di quella pubblicata.");
                _repairs[key] = new Repair(revision, tokenHash, revoked.GetBoolean(), expiresAt, data.Clone());
            }
            return Results.Json(new { ok = true, revision });
        });
        app.MapGet("/stato-riparazione", () => Results.Content(StatusPage, "text/html; charset=utf-8"));
        app.MapGet("/stato-riparazione/api", (string token) =>
        {
            var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
            Repair? repair;
            lock (_gate) repair = _repairs.Values.FirstOrDefault(r => r.TokenHash == hash);
            if (repair is null || repair.Revoked || !DateTimeOffset.TryParse(repair.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expires)
                || expires < DateTimeOffset.UtcNow)
                return Error(404, "Link non valido, revocato o scaduto.");
            return Results.Json(repair.Data);
        });
    }

    private IResult Decide(string id, bool approve)
    {
        lock (_gate)
        {
            if (!_links.TryGetValue(id, out var link)) return Error(404, "Richiesta sconosciuta.");
            if (link.State != "pending" || link.ExpiresAt < DateTimeOffset.UtcNow) return Error(409, "Richiesta già decisa o scaduta.");
            link.State = approve ? "approved" : "rejected";
            if (approve) link.Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            return Results.Json(new { link_id = link.Id, state = link.State });
        }
    }

    /// <summary>True when the request carries the token of an approved link.</summary>
    private bool Linked(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        var token = header["Bearer ".Length..];
        lock (_gate) return _links.Values.Any(l => l.State == "approved" && l.Token == token);
    }

    private IResult AdminPage(string scope, string field) =>
        Results.Json(new Dictionary<string, object> { ["revision"] = _adminPages[scope].Revision, [field] = _adminPages[scope].Value });

    private static object Item(InboxFile f) => new
    {
        id = f.Id.ToString(), channel = "upload", sender = f.Sender, subject = f.Subject, filename = f.Filename,
        size = f.Bytes.LongLength, received_at = f.ReceivedAt, status = "received", content_type = f.ContentType,
    };

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static long? Number(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
    private static bool IsArray(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array;
}
