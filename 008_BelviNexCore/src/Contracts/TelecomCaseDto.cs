using System;

namespace BelviNex.Core.Contracts;

/// <summary>DTO pratica telecom, allineato al contratto del Checkout.</summary>
/// <param name="DeviceDescription">Descrizione del telefono ("Samsung A56 128", "IPhone 17 noir 256 GB"). Per il SIM-only è null.</param>
/// <param name="DeviceSerialUnitId">Id della singola unità censita del telefono del contratto, se rilevata. Il DeviceProductId indica la riga di catalogo, questo campo permette di andare dalla pratica alla singola unità, non solo alla categoria.</param>
public sealed record TelecomCaseDto(
    long Id,
    string SiteCode,
    long? CustomerId,
    string CustomerName,
    string CustomerTaxCode,
    long? SaleId,
    string Carrier,
    long? OfferId,
    string OfferName,
    string Kind,
    string Operation,
    string PhoneNumber,
    string SimSerial,
    long? DeviceProductId,
    string? DeviceDescription,
    long? DeviceSerialUnitId,
    int? Installments,
    long? InstallmentCents,
    long UpfrontCents,
    string PaymentMethod,
    string Status,
    long? CommissionBaseCents,
    long? CommissionCents,
    long? OperatorCommissionCents,
    long? OperatorId,
    string OperatorName,
    string? ExternalRef,
    string? Notes,
    string? ActivatedAt,
    string CreatedAt,
    string UpdatedAt,
    long Version,
    // Provenienza, di default senza valori. OldSimSerial è la sim rilasciata al cliente; OriginCarrier da dove viene la SIM. ContractEnd/CallbackAt sono le scadenze della pratica.
    string? OldSimSerial = null,
    string? OriginCarrier = null,
    string? ContractEnd = null,
    string? CallbackAt = null);
