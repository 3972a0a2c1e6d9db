/*
 * Immutable positional records for an update release, a rollout of one component to listed
 * terminal ids, and an install report.
 */
using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>
/// CreatedAt is a plain string, so no date type or format is enforced here.
/// </summary>
public sealed record ManagedUpdateReleaseDto(long Id, string Version, string Sha256, long SizeBytes, string Notes, string MinimumServerVersion, bool Active, string CreatedAt);

public sealed record UpdateRolloutRequest(IReadOnlyList<long> TerminalIds, string Component);

public sealed record ManagedUpdateReportRequest(long ReleaseId, string State, string InstalledVersion, string Detail);
