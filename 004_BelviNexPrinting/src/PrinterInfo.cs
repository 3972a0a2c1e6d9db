/*
 * Records one print queue for display: name, default flag, status text, reachability.
 */
namespace BelviNex.Printing;

public sealed record PrinterInfo(string Name, bool IsDefault, string Status, bool IsOnline);
