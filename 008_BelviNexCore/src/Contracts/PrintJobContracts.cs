/*
 * Immutable data records for creating print jobs, reporting their results, retrying or reconciling
 * them, listing job events and describing printer preferences; they hold no logic beyond the value
 * equality that records provide.
 */
namespace BelviNex.Core.Contracts;

public sealed record PrintJobCreateRequest(
    string SiteCode,
    long? TerminalId,
    string Kind,
    string PayloadJson,
    string PrinterName,
    int Copies);

/// <summary>
/// ClaimToken has a default of null, so callers may leave it out when constructing this record.
/// </summary>
public sealed record PrintJobResultRequest(
    string Status,
    string? ErrorMessage,
    string? ClaimToken = null);

public sealed record PrintJobRetryRequest(
    long ExpectedVersion,
    string Reason);

public sealed record PrintJobReconcileRequest(
    string Status,
    long ExpectedVersion,
    string Reason);

public sealed record PrintJobEventDto(
    long Id,
    string At,
    long? OperatorId,
    long? TerminalId,
    string Action,
    string? Status,
    string? Reason);

public sealed record PrinterPreferenceDto(
    string DocumentKind,
    string PrinterName,
    string Paper,
    string OptionsJson);
