
/*
 * Immutable positional records carrying results of a portal customer import, a one-time-password
 * submission and the data for creating an activation.
 */
namespace BelviNex.Core.Contracts;

public sealed record PortalCustomerImportDto(
    PortalCustomerDto Customer,
    bool Created,
    long? LinkedCustomerId);

public sealed record OtpSubmitRequest(string Otp);

/// <summary>
/// Nullable privacy flags can stay null, which is distinct from an explicit false.
/// </summary>
public sealed record ActivationCreateRequest(
    string SiteCode,
    long LookupId,
    long OfferId,
    string Iccid,
    string? ContactPhone,
    string? ContactEmail,
    bool? PrivacyCommercial,
    bool? PrivacyProfiling,
    bool? PrivacyLocation,
    long? TelecomCaseId);
