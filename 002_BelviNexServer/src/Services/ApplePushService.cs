/*
 * Runs a background loop that delivers queued mobile alerts directly to Apple's push service over
 * HTTP/2. Every 30 seconds it walks the device ids from MobilePushStore and takes jobs for each
 * device with Next. It sends each job as a signed POST and reports the outcome back through
 * Complete. One HttpClient and one cached ES256 bearer token are shared by all sends, and Token
 * rebuilds the token once it is 45 minutes old.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelviNex.Data.Stores;
using Microsoft.Extensions.Hosting;
using static BelviNex.Core.Logic.JsonHelpers;
using static BelviNex.Data.Infrastructure.Json;

namespace BelviNex.Server.Services;

/// <summary>HTTP/2 diretto verso APNs con autenticazione JWT; nessun servizio Firebase o terzo viene interposto.</summary>
public sealed class ApplePushService : BackgroundService
{
    private ApplePushOptions options;
    private MobilePushStore store;
    private Microsoft.Extensions.Logging.ILogger<ApplePushService> logger;
    private readonly HttpClient client;
    private string? jwt;
    private DateTimeOffset jwtAt;

    public ApplePushService(ApplePushOptions options, MobilePushStore store, Microsoft.Extensions.Logging.ILogger<ApplePushService> logger)
    {
        this.options = options;
        this.store = store;
        this.logger = logger;
        // Redirects are disabled and each request is capped at 15 seconds. The client lives as
        // long as the service and is released in Dispose.
        client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // When the options are incomplete or ELRAVIA_UPDATE_PROBE is exactly "1", the method
        // returns at once and nothing is ever sent.
        if (!options.Configured || Environment.GetEnvironmentVariable("ELRAVIA_UPDATE_PROBE") == "1") return;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        while (await timer.WaitForNextTickAsync(ct))
        {
            foreach (var id in store.Devices())
            {
                // The counter limits how many jobs one device can send per tick. A success
                // continues to the next job. An empty queue, an invalid job, a failed send or an
                // exception breaks out to the next device. After five successes in a row, any
                // remaining jobs wait for the next tick.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    if (ct.IsCancellationRequested) return;
                    try
                    {
                        var job = store.Next(id);
                        if (job is null || !store.StillValid(job)) break;
                        var host = job.Environment == "production" ? options.ProductionHost : options.SandboxHost;
                        using var request = new HttpRequestMessage(HttpMethod.Post, $"https://{host}/3/device/{job.Token}");
                        request.Version = HttpVersion.Version20;
                        // Exact HTTP/2 is required, so the call fails rather than falling back to
                        // HTTP/1.1, which the APNs endpoint does not accept.
                        request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
                        request.Headers.TryAddWithoutValidation("authorization", "bearer " + Token());
                        request.Headers.TryAddWithoutValidation("apns-topic", options.BundleId);
                        request.Headers.TryAddWithoutValidation("apns-push-type", "alert");
                        request.Headers.TryAddWithoutValidation("apns-priority", "10");
                        // An expiration of 0 tells APNs not to store the alert for later delivery
                        // if the device is unreachable. The collapse id groups repeated sends of
                        // the same event into one alert on the device.
                        request.Headers.TryAddWithoutValidation("apns-expiration", "0");
                        request.Headers.TryAddWithoutValidation("apns-collapse-id", $"event-{job.Event.Id}");
                        var payload = new
                        {
                            aps = new { alert = new { title = MobilePushStore.Title(job.Event.Kind), body = job.Event.SiteCode + " · Apri BELVINEX per i dettagli." }, sound = "default" },
                            elraviaEventId = job.Event.Id,
                            kind = job.Event.Kind
                        };
                        request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                        using var response = await client.SendAsync(request, ct);
                        if (response.IsSuccessStatusCode) { store.Complete(job, false); continue; }
                        // A 410 marks the token as dead outright. A 400 counts only when its JSON
                        // reason names a bad or mismatched device token. If a 400 body is not
                        // valid JSON, Parse throws and the general catch below logs it and moves
                        // to the next device.
                        var invalid = response.StatusCode == HttpStatusCode.Gone;
                        if (response.StatusCode == HttpStatusCode.BadRequest)
                        {
                            var body = await response.Content.ReadAsStringAsync(ct);
                            using var document = JsonDocument.Parse(body);
                            invalid = document.RootElement.TryGetProperty("reason", out var reason) && reason.GetString() is "BadDeviceToken" or "DeviceTokenNotForTopic";
                        }
                        // Only an invalid token completes the job with the invalid flag. Other
                        // failures leave the job uncompleted and stop this device until the next
                        // tick.
                        if (invalid) store.Complete(job, true);
                        logger.LogWarning("Invio Apple non completato: HTTP {Status}", (int)response.StatusCode);
                        break;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                    catch (Exception) { logger.LogWarning("Notifica Apple non inviata: verificare configurazione o rete del server."); break; }
                }
            }
        }
    }

    private string Token()
    {
        // The cached token is reused for 45 minutes, which keeps it under the one-hour age after
        // which APNs rejects provider tokens.
        if (jwt is not null && DateTimeOffset.UtcNow - jwtAt < TimeSpan.FromMinutes(45)) return jwt;
        using var key = ECDsa.Create();
        key.ImportFromPem(options.PrivateKeyPem);
        // The time is stored before the claims are built, so the cache age and the iat claim use
        // the same instant.
        jwtAt = DateTimeOffset.UtcNow;
        var header = Encode(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", kid = options.KeyId }));
        var body = Encode(JsonSerializer.SerializeToUtf8Bytes(new { iss = options.TeamId, iat = jwtAt.ToUnixTimeSeconds() }));
        var data = header + "." + body;
        // The signature uses the fixed-width r||s layout that JWS ES256 expects, which is 64 bytes
        // for a P-256 key. The imported key is disposed after each regeneration.
        jwt = data + "." + Encode(key.SignData(Encoding.ASCII.GetBytes(data), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return jwt;
    }

    /// <summary>
    /// Produces Base64url without padding. For example, the bytes FB FF become "+/8=" in standard
    /// Base64 and "-_8" here.
    /// </summary>
    private static string Encode(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public override void Dispose() { client.Dispose(); base.Dispose(); }
}
