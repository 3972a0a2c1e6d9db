/*
 * Immutable records for connector events, fiscal dispatch results and reconciliation, and
 * commission actions, with DataAnnotations on the constructor parameters setting required fields,
 * maximum string lengths and numeric ranges.
 */
using System.ComponentModel.DataAnnotations;

namespace BelviNex.Core.Contracts;

/// <summary>
/// At is a required string, not a parsed time; OperatorId is the only nullable member.
/// </summary>
public sealed record ConnectorEventDto(
    [param: Required] string At,
    [param: Required][param: StringLength(128)] string AgentId,
    long? OperatorId,
    [param: Required][param: StringLength(20)] string Status,
    [param: Required][param: StringLength(60)] string Stage,
    [param: Required][param: StringLength(60)] string InflightStep,
    [param: Required][param: StringLength(2000)] string Reason,
    [param: Required][param: StringLength(120)] string ExternalRef);

/// <summary>
/// Has no validation attributes; CanSend is false unless given.
/// </summary>
public sealed record FiscalDispatchDto(
    long SaleId,
    string DispatchKey,
    string Status,
    string Reference,
    string Note,
    string UpdatedAt,
    bool CanSend = false);

/// <summary>
/// Reference and Note carry length limits but are not required.
/// </summary>
public sealed record FiscalResultRequest(
    [param: Required][param: StringLength(160)] string DispatchKey,
    [param: Required][param: StringLength(20)] string Status,
    [param: StringLength(120)] string Reference,
    [param: StringLength(2000)] string Note);

public sealed record FiscalReconcileRequest(
    [param: Required][param: StringLength(120)] string Reference,
    [param: StringLength(2000)] string Note);

/// <summary>
/// Range allows zero and rejects negative amounts or versions.
/// </summary>
public sealed record CommissionActionRequest(
    [param: Required][param: StringLength(20)] string Action,
    [param: Range(0, long.MaxValue)] long AmountCents,
    [param: StringLength(120)] string Reference,
    [param: Required][param: StringLength(80)] string RequestId,
    [param: Range(0, long.MaxValue)] long ExpectedVersion);
