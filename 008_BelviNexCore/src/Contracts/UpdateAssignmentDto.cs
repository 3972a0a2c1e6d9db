/*
 * Positional records with value equality carry update data: an assignment bundling target,
 * release, manifest, package path and version strings, a progress report, and an updater request
 * and result.
 */
namespace BelviNex.Core.Contracts;

public sealed record UpdateAssignmentDto(
    UpdateTargetDto Target,
    UpdateReleaseDto Release,
    ReleaseManifest Manifest,
    string PackagePath,
    string ServerVersion,
    string MinimumClientVersion);

public sealed record UpdateReportRequest(
    string ReleaseVersion,
    string State,
    int Progress,
    string Message,
    string Error,
    string InstalledVersion);

/// <summary>
/// RequestedAt and FinishedAt are plain strings, so these records do not enforce any date format.
/// </summary>
public sealed record UpdaterRequest(
    string Version,
    string ManifestPath,
    string PackagePath,
    string RequestedBy,
    string RequestedAt,
    string RelaunchExe,
    string RelaunchArguments,
    string PreviousVersion);

public sealed record UpdaterResult(
    string Version,
    bool Success,
    int ExitCode,
    string Message,
    string FinishedAt,
    string LogPath,
    string InstalledVersion);
