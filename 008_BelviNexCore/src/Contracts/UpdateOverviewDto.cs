/*
 * Immutable snapshot combining server and schema versions, updater service status, trusted key ids
 * and feed URL with read-only lists of releases, devices, rollouts and events, so one record
 * carries the whole update state.
 */
namespace BelviNex.Core.Contracts;

public sealed record UpdateOverviewDto(
    string ServerVersion,
    int SchemaVersion,
    string UpdaterServiceStatus,
    IReadOnlyList<string> TrustedKeyIds,
    string FeedUrl,
    IReadOnlyList<UpdateReleaseDto> Releases,
    IReadOnlyList<UpdateDeviceDto> Devices,
    IReadOnlyList<UpdateRolloutDto> Rollouts,
    IReadOnlyList<UpdateEventDto> Events);
