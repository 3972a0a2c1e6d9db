/*
 * Immutable positional record that bundles a version, a schedule key, an outcome, a note, a next
 * check date and a request id.
 */
namespace BelviNex.Core.Contracts;

public sealed record TelecomFollowUpCompleteRequest(
    long ExpectedVersion,
    string ScheduleKey,
    string Outcome,
    string Note,
    string NextCheckOn,
    string RequestId);
