/*
 * Immutable record holding a file name and a string named Base64.
 */
namespace BelviNex.Core.Contracts;

public sealed record BusinessUploadRequest(string FileName, string Base64);
