using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace ApplePushStandIn;

/// <summary>
/// STAND-IN, not Apple's push service: receives what the server's ApplePushService sends, on
/// 127.0.0.1 over HTTP/2 with TLS (a certificate this machine trusts, see .ci/imap-setup.sh).
/// POST /3/device/{token} with "authorization: bearer &lt;JWT&gt;", apns-* headers and a JSON payload.
/// The JWT must be ES256, carry the configured key id and team id, be signed by the private half of
/// <see cref="PublicKeyPem"/> and be under an hour old; the topic must be the app's; the token must be
/// one of the app's <see cref="Devices"/>. Answers 200 with an apns-id, or 400/403 with {"reason":...}
/// as the caller reads it. Every request is recorded (token, headers, JWT and its claims, payload,
/// answer) in <see cref="Received"/> and, when set, as a JSON line in <see cref="RecordFile"/>.
/// </summary>
public sealed class PushServiceStandIn : IAsyncDisposable
{
    public sealed record Push(string DeviceToken, IReadOnlyDictionary<string, string> Headers, string? Jwt,
        string? JwtHeader, string? JwtClaims, bool JwtVerified, string Payload, int Status, string? Reason);

    private WebApplication? _app;
    private readonly List<Push> _received = [];

    public string TeamId { get; init; } = "";
    public string KeyId { get; init; } = "";
    public string Topic { get; init; } = "";
    /// <summary>Public half of the provider's P8 key, PEM.</summary>
    public string PublicKeyPem { get; init; } = "";
    /// <summary>Device tokens (hex) installed with the app; others are answered BadDeviceToken.</summary>
    public ISet<string> Devices { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public string? RecordFile { get; init; }
    public int Port { get; private set; }
    public CancellationToken Stopping => _app?.Lifetime.ApplicationStopping ?? CancellationToken.None;

    public IReadOnlyList<Push> Received { get { lock (_received) return [.. _received]; } }

    public async Task StartAsync(int port, string certificatePath, string keyPath)
    {
        var certificate = X509Certificate2.CreateFromPemFile(certificatePath, keyPath);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port, l =>
        {
            l.Protocols = HttpProtocols.Http2;
            l.UseHttps(certificate);
        }));
        _app = builder.Build();
        _app.MapPost("/3/device/{token}", (string token, HttpRequest request) => Receive(token, request));
        await _app.StartAsync();
        Port = new Uri(_app.Urls.First()).Port;
    }

    private async Task<IResult> Receive(string token, HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        var payload = await reader.ReadToEndAsync();
        var headers = request.Headers.Where(h => h.Key.StartsWith("apns-", StringComparison.OrdinalIgnoreCase) || h.Key.Equals("authorization", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value.ToString());
        var auth = headers.GetValueOrDefault("authorization");
        var jwt = auth is not null && auth.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : null;
        var (jwtHeader, jwtClaims, jwtReason) = Check(jwt);
        var reason = jwtReason
            ?? (headers.GetValueOrDefault("apns-topic") is not { Length: > 0 } topic ? "MissingTopic"
            : topic != Topic ? "DeviceTokenNotForTopic"
            : token.Length % 2 != 0 || !token.All(Uri.IsHexDigit) || !Devices.Contains(token) ? "BadDeviceToken"
            : payload.Length == 0 ? "PayloadEmpty"
            : Encoding.UTF8.GetByteCount(payload) > 4096 ? "PayloadTooLarge" : null);
        var status = reason is null ? 200 : reason.EndsWith("ProviderToken") ? 403 : reason == "PayloadTooLarge" ? 413 : 400;
        var push = new Push(token, headers, jwt, jwtHeader, jwtClaims, jwtReason is null, payload, status, reason);
        lock (_received)
        {
            _received.Add(push);
            if (RecordFile is not null) File.AppendAllText(RecordFile, JsonSerializer.Serialize(push) + "\n");
        }
        Console.WriteLine($"push {token[..Math.Min(8, token.Length)]}… -> {status} {reason}");
        if (reason is null)
        {
            request.HttpContext.Response.Headers["apns-id"] = headers.GetValueOrDefault("apns-id") ?? Guid.NewGuid().ToString().ToUpperInvariant();
            return Results.Ok();
        }
        return Results.Json(new { reason }, statusCode: status);
    }

    /// <summary>Decodes and verifies the provider token; returns its header and claims JSON and the
    /// refusal reason, null when it is valid.</summary>
    private (string? Header, string? Claims, string? Reason) Check(string? jwt)
    {
        if (jwt is null) return (null, null, "MissingProviderToken");
        var parts = jwt.Split('.');
        if (parts.Length != 3) return (null, null, "InvalidProviderToken");
        try
        {
            var header = Encoding.UTF8.GetString(Decode(parts[0]));
            var claims = Encoding.UTF8.GetString(Decode(parts[1]));
            using var h = JsonDocument.Parse(header);
            using var c = JsonDocument.Parse(claims);
            using var key = ECDsa.Create();
            key.ImportFromPem(PublicKeyPem);
            var signed = key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Decode(parts[2]),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            var valid = signed && h.RootElement.GetProperty("alg").GetString() == "ES256"
                && h.RootElement.GetProperty("kid").GetString() == KeyId && c.RootElement.GetProperty("iss").GetString() == TeamId;
            if (!valid) return (header, claims, "InvalidProviderToken");
            var age = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(c.RootElement.GetProperty("iat").GetInt64());
            return (header, claims, age > TimeSpan.FromHours(1) || age < TimeSpan.FromMinutes(-5) ? "ExpiredProviderToken" : null);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException or CryptographicException)
        {
            return (null, null, "InvalidProviderToken");
        }
    }

    private static byte[] Decode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}
