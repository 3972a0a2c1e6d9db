/*
 * Immutable records describe a sale to create, made up of its lines and payments, with money held
 * as whole cents in long fields.
 */
using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>
/// The unit price may be null, while the discount may not.
/// </summary>
public sealed record SaleLineRequest(
    long? ProductId,
    long? SerialUnitId,
    string Description,
    string Kind,
    double Quantity,
    long? UnitPriceCents,
    long DiscountCents,
    string VatCode);

public sealed record PaymentRequest(
    string Method,
    long AmountCents,
    string? Reference);

/// <summary>
/// The last four parameters have defaults, so callers may omit them.
/// </summary>
public sealed record SaleCreateRequest(
    string SiteCode,
    long? CustomerId,
    string DocumentType,
    IReadOnlyList<SaleLineRequest> Lines,
    long DiscountCents,
    IReadOnlyList<PaymentRequest> Payments,
    string? Notes,
    string IdempotencyKey,
    long? RepairId,
    bool RequestFiscalPrint = false,
    TelecomCaseUpsertRequest? Telecom = null,
    string? PosRequestId = null,
    long? RechargeReceiptId = null);
