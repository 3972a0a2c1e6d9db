/*
 * Immutable positional records carry sales statistics: overall totals, per-period rows and
 * per-group rows, with money held as whole cents in long integers.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// Cost, margin and margin percent are nullable, so a totals record can be built without them.
/// </summary>
public sealed record StatTotalsDto(
    int SalesCount,
    long GrossCents,
    long DiscountCents,
    long NetCents,
    long AverageTicketCents,
    int CancelledCount,
    long CancelledCents,
    int ReturnsCount,
    long ReturnedCents,
    int InternalCount,
    long InternalCents,
    long? CostCents,
    long? MarginCents,
    double? MarginPercent,
    long CashCents,
    long CardCents,
    long OtherPaymentsCents);

public sealed record StatPeriodDto(
    string Period,
    int Count,
    long TotalCents,
    long CashCents,
    long CardCents,
    long? MarginCents);

/// <summary>
/// Quantity is a double, unlike the integer Count, so fractional amounts fit; margin may be null
/// here too.
/// </summary>
public sealed record StatGroupDto(
    string Key,
    string Label,
    int Count,
    double Quantity,
    long TotalCents,
    long? MarginCents,
    double SharePercent);
