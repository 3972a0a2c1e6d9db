/*
 * Immutable record pairing a file name with a string field named Base64.
 */
namespace BelviNex.Core.Contracts;

public sealed record SupplierUploadRequest(string FileName,string Base64);
