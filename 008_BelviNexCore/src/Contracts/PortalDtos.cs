/*
 * Immutable records for portal lookups: a request names a portal, a query and a scan mode, and
 * each lookup record can nest a result holding customer fields and services with counters, plus
 * progress.
 */
using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

public sealed record PortalLookupResultDto(
    PortalCustomerFieldsDto Fields,
    string PagePath,
    IReadOnlyList<PortalServiceDto> Services,
    int OffersCount,
    string AccessMode);

/// <summary>
/// Result, Progress, Error and OtpExpiresAt are nullable, so a lookup can carry none of them;
/// CreatedAt and UpdatedAt are strings.
/// </summary>
public sealed record PortalLookupDto(
    long Id,
    string SiteCode,
    string Portal,
    string QueryType,
    string ScanMode,
    string Status,
    string? Error,
    string CreatedAt,
    string UpdatedAt,
    PortalLookupResultDto? Result,
    bool OtpRequired,
    string? OtpExpiresAt,
    PortalLookupProgressDto? Progress,
    string? ClaimedByAgent);

public sealed record PortalCounterDto(string Label, string Value);

public sealed record PortalServiceDto(
    string Type,
    string Number,
    string? Label,
    string? CurrentOffer,
    string? Status,
    string? PaymentType,
    string? Technology,
    string? SimSerial,
    string? Imei,
    string? Credit,
    string? SubscriptionRef,
    IReadOnlyList<PortalCounterDto> Counters);

/// <summary>
/// Percent is always present, while EtaSeconds is nullable.
/// </summary>
public sealed record PortalLookupProgressDto(int Percent, string Stage, string Message, int? EtaSeconds, string UpdatedAt);

/// <summary>
/// Only SiteCode may be null.
/// </summary>
public sealed record PortalLookupRequest(string? SiteCode, string Portal, string Query, string ScanMode);
