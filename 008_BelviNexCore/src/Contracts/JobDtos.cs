using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelviNex.Core.Contracts;

/// <summary>A registry row for an activation job, surfaced to the desktop Agent and the web.</summary>
public sealed record ActivationJobDto(
    long Id,
    string SiteCode,
    string Portal,
    long LookupId,
    long OfferId,
    string OfferName,
    long? TelecomCaseId,
    string PaymentType,
    string Iccid,
    string ContactPhone,
    string ContactEmail,
    string Status,
    string Stage,
    int Percent,
    string Message,
    string Error,
    string CheckoutUrl,
    string AssignedMsisdn,
    IReadOnlyList<string> CompletedSteps,
    string InflightStep,
    string ApprovalSentAt,
    string ContractSentAt,
    string ClaimedByAgent,
    string CreatedAt,
    string UpdatedAt);

/// <summary>One supplier-quote research job surfaced to the desktop Agent + web.</summary>
public sealed record SupplierQuoteJobDto(
    long Id,
    long RepairPartId,
    string Query,
    string Status,
    IReadOnlyDictionary<string, string> Suppliers,
    string Error,
    string CreatedAt,
    string UpdatedAt);
