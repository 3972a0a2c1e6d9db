/*
 * One commission action on a case, with its amount in cents.
 */
namespace BelviNex.Core.Contracts;

public sealed record CommissionEventDto(
    long Id,
    long CaseId,
    string Action,
    long AmountCents,
    string Reference,
    string OperatorName,
    string CreatedAt);
