/*
 * Immutable positional record that carries one server status snapshot as a single value, including
 * counts and a read-only list of recent diagnostic events.
 */
namespace BelviNex.Core.Contracts;

using System.Collections.Generic;

/// <summary>
/// LastBackupAt is the only optional parameter, so callers may leave it out and it is then null.
/// </summary>
public sealed record ServerStatusDto(
    string Version,
    string StartedAt,
    long UptimeSeconds,
    string MachineName,
    string DatabasePath,
    long DatabaseSizeBytes,
    int SchemaVersion,
    int ApprovedTerminals,
    int PendingTerminals,
    int ActiveSessions,
    int OpenRepairs,
    string Time,
    IReadOnlyList<DiagnosticEventDto> RecentErrors,
    string ReferenceDate,
    string? LastBackupAt = null);
