/*
 * Immutable records for import data: one describes a recorded import run, and the other reports a
 * file's source counts, already-imported counts, warnings and detected format.
 */
namespace BelviNex.Core.Contracts;

using System.Collections.Generic;

/// <summary>
/// FinishedAt is nullable while StartedAt is not, and all times are held as strings.
/// </summary>
public sealed record ImportRunDto(
    long Id,
    string Source,
    string FileName,
    string Sha256,
    string ReferenceDate,
    string StartedAt,
    string? FinishedAt,
    string Status,
    string SummaryJson);

/// <summary>
/// Both count maps are keyed by string and exposed only through read-only interfaces.
/// </summary>
public sealed record ImportPreviewDto(
    string Source,
    string FileName,
    IReadOnlyDictionary<string, int> SourceCounts,
    IReadOnlyDictionary<string, int> AlreadyImported,
    IReadOnlyList<string> Warnings,
    string DetectedFormat);
