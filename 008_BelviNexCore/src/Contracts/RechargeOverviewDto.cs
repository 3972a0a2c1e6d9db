/*
 * Immutable records carry recharge data: a session request, receipt input, the stored receipt with
 * its print state, and an overview listing agents, sessions and receipts together.
 */
using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

public sealed record RechargeSessionRequest(
    string SiteCode,
    string AgentId);

/// <summary>
/// Amount, phone, description and verification flag may all be null here, whereas the stored
/// receipt record below requires a non-null amount.
/// </summary>
public sealed record RechargeReceiptInput(
    string ExternalId,
    string SourceUrl,
    bool? StatusVerified,
    string? Phone,
    string? Description,
    long? AmountCents,
    string ReceiptText);

public sealed record RechargeReceiptDto(
    long Id,
    string ExternalId,
    string SessionId,
    string SiteCode,
    string? Phone,
    string? Description,
    long AmountCents,
    string ReceiptText,
    string SourceUrl,
    string PrintStatus,
    string? PrintMessage,
    string? PrintedAt,
    long? SaleId,
    string CreatedAt);

public sealed record RechargeOverviewDto(
    IReadOnlyList<LegacyConnectorAgentDto> Agents,
    IReadOnlyList<RechargeSessionDto> Sessions,
    IReadOnlyList<RechargeReceiptDto> Receipts);
