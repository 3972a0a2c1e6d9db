/*
 * Per-case commission totals in cents by stage, with share percent, share amounts, rule JSON and a
 * version.
 */
namespace BelviNex.Core.Contracts;

public sealed record CommissionLedgerDto(
    long CaseId,
    long? EstimatedCents,
    long? ConfirmedCents,
    long? PaidCents,
    long? ReversedCents,
    double SharePercent,
    long EstimatedShareCents,
    long ConfirmedShareCents,
    long PaidShareCents,
    long ReversedShareCents,
    string RuleJson,
    long Version);
