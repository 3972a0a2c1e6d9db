/*
 * Immutable record carrying one recharge session's site, agent, creator, status, transport and
 * timestamps.
 */
namespace BelviNex.Core.Contracts;

public sealed record RechargeSessionDto(
    string Id,
    string SiteCode,
    string AgentId,
    long CreatedBy,
    string Status,
    string Transport,
    long ExpiresAt,
    string CreatedAt);
