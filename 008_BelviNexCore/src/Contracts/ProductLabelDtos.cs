/*
 * Immutable records for a product label request, a printer destination, and a printable area in
 * millimetres.
 */
namespace BelviNex.Core.Contracts;

public sealed record ProductLabelRequest(
    string RequestId,
    long ProductId,
    long ExpectedProductVersion,
    long TerminalId,
    int Copies);

public sealed record LabelDestinationDto(
    long TerminalId,
    string TerminalName,
    string SiteCode,
    string PrinterName);

public sealed record LabelPrintArea(
    double LeftMm,
    double TopMm,
    double RightMm,
    double BottomMm)
{
    /// <summary>
    /// Computed on each read, so a Right below Left gives a negative width.
    /// </summary>
    public double WidthMm => RightMm - LeftMm;

    public double HeightMm => BottomMm - TopMm;
}
