/*
 * Carries a barcode with its source reference, a SHA-256 string and an expected version number.
 */
namespace BelviNex.Core.Contracts;

public sealed record RepairLegacyBarcodeRequest(
    string Barcode,
    string SourceReference,
    string SourceSha256,
    long ExpectedVersion);
