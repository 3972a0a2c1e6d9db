/*
 * Immutable positional records that carry connector activation progress, reconcile requests,
 * activation snapshots and per-lookup offer policy; none of them holds any logic.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// Record equality compares CompletedSteps by array reference, not by contents, so two progress
/// values with the same steps can still be unequal.
/// </summary>
public sealed record ConnectorActivationProgress(
    string AgentId,
    string Status,
    string Stage,
    int Percent,
    string Message,
    string Error,
    System.Text.Json.JsonElement Context,
    string[] CompletedSteps,
    string InflightStep);

public sealed record ConnectorReconcileRequest(
    string RequestId,
    string Outcome,
    string Reason,
    string ExternalRef,
    long ExpectedVersion);

/// <summary>
/// CreatedAt and UpdatedAt stay plain strings; nothing in this record parses them.
/// </summary>
public sealed record ConnectorActivationDto(
    long Id,
    string Store,
    long LookupId,
    string OfferName,
    string Iccid,
    string Status,
    string Stage,
    int Percent,
    string Message,
    string InflightStep,
    string[] CompletedSteps,
    string ExternalRef,
    string CreatedAt,
    string UpdatedAt,
    long Version);

public sealed record ConnectorOfferPolicyRequest(long LookupId, string OfferApiId, bool Enabled);
