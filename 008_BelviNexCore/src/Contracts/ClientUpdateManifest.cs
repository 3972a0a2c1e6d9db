namespace BelviNex.Core.Contracts;

// The manifest a client reads when checking for an update.
//
// ReleaseId, SizeBytes and Component are optional: old
// manifests and old servers simply omit them, so a newer client keeps
// working against them unchanged.
public sealed record ClientUpdateManifest(
    string Version,
    string Url,
    string Sha256,
    string Notes,
    string MinimumServerVersion,
    bool Mandatory,
    long? ReleaseId = null,
    long? SizeBytes = null,
    string Component = "client");
