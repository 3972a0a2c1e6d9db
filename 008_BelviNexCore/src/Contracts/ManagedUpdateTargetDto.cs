/*
 * Immutable record pairing a release with one terminal's component state, installed version,
 * detail and text timestamp.
 */
namespace BelviNex.Core.Contracts;

public sealed record ManagedUpdateTargetDto(
    long ReleaseId,
    long TerminalId,
    string TerminalName,
    string SiteCode,
    string Component,
    string State,
    string InstalledVersion,
    string Detail,
    string UpdatedAt
);
