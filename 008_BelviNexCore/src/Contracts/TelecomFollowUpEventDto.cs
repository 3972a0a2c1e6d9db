/*
 * Immutable record that compares by value and carries every date and timestamp as a plain string
 * rather than a date type.
 */
namespace BelviNex.Core.Contracts;

public sealed record TelecomFollowUpEventDto(
    long Id, long CaseId, string Kind, string TargetDate, string DueOn,
    string Outcome, string Note, string NextCheckOn,
    string OperatorName, string CreatedAt);
