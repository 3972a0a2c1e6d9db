namespace BelviNex.Server.Services;

/// <summary>Configurazione locale dell'invio APNs reale. Fornire l'intero file P8, non solo la sua parte interna.</summary>
public sealed class ApplePushOptions
{
    /// <summary>
    /// Sending runs only when Configured is true, which requires Enabled and every field below to
    /// be non-blank.
    /// </summary>
    public bool Enabled { get; set; }
    public string TeamId { get; set; } = "";
    public string KeyId { get; set; } = "";
    public string BundleId { get; set; } = "com.example.app";
    /// <summary>
    /// PEM text of the P8 key, including its header and footer lines.
    /// </summary>
    public string PrivateKeyPem { get; set; } = "";
    /// <summary>
    /// Push service host (optionally host:port) for each environment; not part of Configured.
    /// </summary>
    public string ProductionHost { get; set; } = "api.push.apple.com";
    public string SandboxHost { get; set; } = "api.sandbox.push.apple.com";

    public bool Configured => Enabled && !string.IsNullOrWhiteSpace(TeamId) && !string.IsNullOrWhiteSpace(KeyId)
                              && !string.IsNullOrWhiteSpace(BundleId) && !string.IsNullOrWhiteSpace(PrivateKeyPem);
}
