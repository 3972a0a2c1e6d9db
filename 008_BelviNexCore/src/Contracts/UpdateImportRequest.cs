/*
 * Immutable request carrying two non-nullable strings, a URL and a manifest URL.
 */
namespace BelviNex.Core.Contracts;

public sealed record UpdateImportRequest(string Url, string ManifestUrl);
