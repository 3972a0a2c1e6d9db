/*
 * Immutable record of one audit entry: operator, terminal, action and entity, with before and
 * after states kept as optional JSON strings.
 */
namespace BelviNex.Core.Contracts;

public sealed record AuditEntryDto(long Id, string At, long? OperatorId, string? OperatorName, long? TerminalId, string Action, string? Entity, string? EntityId, string? BeforeJson, string? AfterJson);
