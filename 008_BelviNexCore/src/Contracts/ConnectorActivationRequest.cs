/*
 * Immutable record holding one activation's inputs; nullable members, including the three privacy
 * flags, can be left unset.
 */
namespace BelviNex.Core.Contracts;

public sealed record ConnectorActivationRequest(
    string Store,
    long LookupId,
    string OfferApiId,
    string? Iccid,
    string ContactPhone,
    string? ContactEmail,
    bool? PrivacyCommercial,
    bool? PrivacyProfiling,
    bool? PrivacyLocation,
    string Mode,
    string? RequestId,
    bool Confirmed);
