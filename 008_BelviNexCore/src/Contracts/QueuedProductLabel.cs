/*
 * Immutable record holding a label's code, text, price in cents and barcode.
 */
namespace BelviNex.Core.Contracts;

public sealed record QueuedProductLabel(
    string Code,
    string Description,
    long PriceCents,
    string Barcode);
