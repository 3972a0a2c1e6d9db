/*
 * Immutable record holding one period's commission summary for a site and operator, with money as
 * whole cents in long values.
 */
using System.Text.Json.Serialization;

namespace BelviNex.Core.Contracts;

/// <summary>
/// The four trailing share amounts default to zero, so callers may leave them out when constructing
/// it.
/// </summary>
public sealed record CommissionSummaryDto(
    string Period,
    string SiteCode,
    long? OperatorId,
    string OperatorName,
    int Cases,
    long? CommissionCents,
    long OperatorShareCents,
    double? OperatorSharePercent,
    string Basis,
    long EstimatedShareCents = 0,
    long ConfirmedShareCents = 0,
    long PaidShareCents = 0,
    long ReversedShareCents = 0);
