/*
 * Immutable records for a price-change line and a label-print claim.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// Money amounts are whole cents held as longs; only VatRate is fractional.
/// </summary>
public sealed record PriceBatchLineDto(
    long ProductId,
    string Code,
    string Description,
    string Brand,
    string VatCode,
    double VatRate,
    long OldGrossCents,
    long NewGrossCents,
    long NewNetCents,
    long ProductVersion);

public sealed record PrintLabelClaimRequest(long ExpectedVersion, string PrinterName);
