namespace BelviNex.Core.Contracts;

/// <summary>
/// Server-logged diagnostic event; TerminalId and OperatorId are null when the event has no
/// terminal or operator.
/// </summary>
public sealed record DiagnosticEventDto(
    long Id,
    string At,
    string Level,
    string Area,
    string Code,
    string Message,
    long? TerminalId,
    long? OperatorId);

// A small report submitted by clients for the same diagnostic stream.
public sealed record ClientDiagnosticRequest(
    string Level,
    string Area,
    string Code,
    string Message,
    string DetailsJson);
