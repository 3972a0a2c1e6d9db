/*
 * Immutable positional records that carry site sync data: settings and pairing requests, send
 * results and outbox entries, each with value equality.
 */
namespace BelviNex.Core.Contracts;

public sealed record SiteSyncSettingsRequest(string SiteUrl, bool AutoEnabled, int IntervalMinutes);

public sealed record SiteSyncPairRequest(string DeviceName);

/// <summary>
/// OutboxId is optional and is null when a caller omits it.
/// </summary>
public sealed record SiteSyncSendResultDto(bool Ok, int StatusCode, long Revision, int Products, int Stock, string Message, long? OutboxId = null);

/// <summary>
/// Timestamps are plain strings rather than date types, and StatusCode may be null.
/// </summary>
public sealed record SiteSyncOutboxDto(long Id, long LinkVersion, string SiteUrl, long Revision, string GeneratedAt, string PayloadHash, int Products, int Stock, string State, int Attempts, int Version, string CreatedAt, string UpdatedAt, string LastAttemptAt, int? StatusCode, string Message, string ResolutionNote);
