/*
 * Holds the shared secret that components of one installation present in a request header, along
 * with the version they last reported. It also lists the addresses clients can use to reach the
 * server. The secret is read once at construction from a file in the data directory and kept for
 * the object's lifetime. Matches checks a presented value against it, and MarkSeen records the
 * caller's version and the time.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BelviNex.Data.Stores;
using BelviNex.Server.Infrastructure;
using static BelviNex.Core.Logic.JsonHelpers;
using static BelviNex.Data.Infrastructure.Json;

namespace BelviNex.Server.Services;

/// <summary>Credenziale per la comunicazione diretta tra componenti di una stessa installazione. Il segreto viene conservato su file e rigenerato solo se il file manca.</summary>
public sealed class ConnectorKey
{
    public const string HeaderKey = "X-Elravia-Connector-Key";
    public const string HeaderVersion = "X-Elravia-Connector-Version";
    public const string ProtocolVersion = "elravia-connector/1";
    // Build minime richieste dei componenti.
    public const string ExtensionMinVersion = "1.15.0";
    public const string GatewayMinVersion = "0.6.3";

    public ConnectorKey(ServerOptions options)
    {
        var file = Path.Combine(options.DataDirectory, "connector-key.txt");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(options.DataDirectory);
            // A new secret is 24 random bytes written as 48 lowercase hex characters. An existing
            // file is never overwritten, so its contents persist across restarts.
            File.WriteAllText(file, Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant());
        }
        Value = File.ReadAllText(file).Trim();
        // After trimming, the file contents must be 16 to 200 characters long, or construction
        // throws.
        if (Value.Length is < 16 or > 200) throw new InvalidOperationException("connector-key.txt non valido: cancellarlo per rigenerarlo al prossimo avvio.");
    }

    public string Value { get; }
    public string? LastSeenVersion { get; private set; }
    public DateTimeOffset? LastSeenAt { get; private set; }
    /// <summary>
    /// A null or blank version is stored as the fixed text "non indicata", so LastSeenVersion stays
    /// null only until the first call.
    /// </summary>
    public void MarkSeen(string? version) { LastSeenVersion = string.IsNullOrWhiteSpace(version) ? "non indicata" : version; LastSeenAt = DateTimeOffset.UtcNow; }
    /// <summary>
    /// A length mismatch returns false before any byte comparison, so only equal-length values
    /// reach the constant-time compare.
    /// </summary>
    public bool Matches(string? presented) => presented is not null && presented.Length == Value.Length
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(Value));

    /// <summary>Indirizzi IPv4 del server sulle interfacce attive, più il nome macchina.</summary>
    public static IReadOnlyList<string> ServerUrls(ServerOptions options)
    {
        var urls = new List<string>();
        try
        {
            var addresses = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString());
            urls.AddRange(addresses.Select(address => $"http://{address}:{options.Port}"));
        }
        catch (NetworkInformationException) { }
        urls.Add($"http://{Environment.MachineName.ToLowerInvariant()}:{options.Port}");
        return urls.Distinct().ToList();
    }

}
