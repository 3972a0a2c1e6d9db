/*
 * Immutable records carrying a report's filters, its per-group result rows and a total row.
 */
using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Only From and To are required; the other filters default to null or false, and GroupBy to
/// "giorno".
/// </summary>
public sealed record ReportQuery(string From, string To, string GroupBy = "giorno", string? SiteCode = null, long? OperatorId = null, long? ProductId = null, string? Carrier = null, bool IncludeInternal = false);
/// <summary>
/// Amounts are whole cents held in long; cost and margin may be null.
/// </summary>
public sealed record ReportRow(string Key, string Label, int Documents, double Units, long GrossCents, long VatCents, long NetCents, long ReturnCents, long? CostCents, long? MarginCents, int MissingCosts);
public sealed record ReportDto(ReportQuery Filters, IReadOnlyList<ReportRow> Rows, ReportRow Total, long PreviousGrossCents, double? ChangePercent, string Note);
