/*
 * Immutable records carry repair part data and repair delivery requests between layers; money
 * fields are long counts of cents, and nullable fields may be left unset.
 */
using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Quantity is a double, so a part may be counted in fractions, while costs and prices stay in
/// whole cents.
/// </summary>
public sealed record RepairPartDto(
    long Id,
    long? ProductId,
    string ProductCode,
    string Description,
    double Quantity,
    string Status,
    long? UnitCostCents,
    long? UnitPriceCents,
    string CreatedAt);

public sealed record RepairPartRequest(
    long? ProductId,
    string Description,
    double Quantity,
    long? UnitPriceCents,
    bool ConsumeNow);

public sealed record RepairDeliveryRequest(
    long ExpectedVersion,
    long ExpectedBalanceCents,
    IReadOnlyList<PaymentRequest> Payments,
    string Notes,
    string IdempotencyKey);
