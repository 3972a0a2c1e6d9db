using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Sealed records compare by value, so two results with equal fields are equal; Services is
/// compared by reference, not by its items.
/// </summary>
public sealed record PortalLookupResultDto(
    PortalCustomerFieldsDto Fields,
    string PagePath,
    IReadOnlyList<PortalServiceDto> Services,
    int OffersCount,
    string AccessMode);

/// <summary>
/// Result and Progress may be null; timestamps travel as strings, not parsed dates.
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
