/*
 * Describes an initial database file: version, name, byte size and SHA-256 hash.
 */
namespace BelviNex.Core.Contracts;

public sealed record InitialDatabaseManifest(
    string Version,
    string FileName,
    long SizeBytes,
    string Sha256);
