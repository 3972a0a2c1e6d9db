/*
 * Immutable records carry software-update data: a device record nests its current target
 * assignment, and a rollout record carries installed, failed and pending counts. Timestamps and
 * the deferral time are carried as strings.
 */
namespace BelviNex.Core.Contracts;

public sealed record UpdateTargetDto(
    long Id,
    long? TerminalId,
    string DeviceName,
    string SiteCode,
    string ReleaseVersion,
    string State,
    int Progress,
    string Message,
    string Error,
    string DeferredUntil,
    string InstalledVersion,
    long? RolloutId,
    string AssignedAt,
    string UpdatedAt);

/// <summary>
/// Because Current is itself a record, two device records compare equal only when their nested
/// targets match field by field.
/// </summary>
public sealed record UpdateDeviceDto(
    string Kind,
    long? TerminalId,
    string Name,
    string SiteCode,
    bool Online,
    string LastSeenAt,
    string InstalledVersion,
    string TerminalStatus,
    UpdateTargetDto Current);

public sealed record UpdateRolloutDto(
    long Id,
    string ReleaseVersion,
    string Mode,
    long? PilotTerminalId,
    string State,
    int Installed,
    int Failed,
    int Pending,
    string CreatedAt,
    string UpdatedAt);
