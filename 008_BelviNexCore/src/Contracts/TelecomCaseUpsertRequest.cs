/*
 * Declares an immutable positional record that only carries values; it performs no checks or
 * conversions of its own.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// SiteCode and UpfrontCents are the only parameters declared non-nullable; the last four default
/// to null so callers may omit them, and ContractEnd and CallbackAt stay unparsed strings here.
/// </summary>
public sealed record TelecomCaseUpsertRequest(
    string SiteCode,
    long? CustomerId,
    long? SaleId,
    string? Carrier,
    long? OfferId,
    string? OfferName,
    string? Kind,
    string? Operation,
    string? PhoneNumber,
    string? SimSerial,
    long? DeviceProductId,
    long? DeviceSerialUnitId,
    int? Installments,
    long? InstallmentCents,
    long UpfrontCents,
    string? PaymentMethod,
    string? Status,
    long? CommissionBaseCents,
    long? CommissionCents,
    string? ExternalRef,
    string? Notes,
    long? ExpectedVersion,
    string? OldSimSerial = null,
    string? OriginCarrier = null,
    string? ContractEnd = null,
    string? CallbackAt = null);
