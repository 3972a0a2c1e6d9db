namespace BelviNex.Core.Contracts;

/// <summary>
/// Descriptor of an update release, carried alongside an update package. The
/// authenticity claim is <see cref="Signature"/>; the container (JWS) bytes
/// are produced and verified at the adapter layer.
/// </summary>
public sealed record ReleaseManifest(
    string Schema,
    string Product,
    string Version,
    string Channel,
    string PublishedAt,
    string Commit,
    string Notes,
    ReleasePackageInfo Package,
    ReleaseCompatibility Compatibility,
    ReleaseSignature Signature);

/// <summary>
/// The update package the release points at: the file, its size in bytes and its
/// SHA-256 as lowercase hex (64 characters).
/// </summary>
public sealed record ReleasePackageInfo(string FileName, long SizeBytes, string Sha256);
