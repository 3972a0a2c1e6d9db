namespace BelviNex.Core.Contracts;

/// <summary>
/// Synthetic probe result, produced by
/// <see cref="BelviNex.Core.Payment.PosProbeService"/>. It is a diagnostic
/// report, not a transaction result: it carries no money outcome.
/// </summary>
/// <param name="TerminalId">The fiscal terminal id long code (<c>0071</c>).</param>
/// <param name="TerminalStatus">Terminal status code (<c>P_TN</c>).</param>
/// <param name="Software">Firmware version, as the terminal reports it.</param>
/// <param name="LrcMode">Which LRC variant the terminal accepted.</param>
/// <param name="Message">Human-readable summary.</param>
public sealed record PosProbeResultDto(
    string TerminalId,
    int TerminalStatus,
    string Software,
    string LrcMode,
    string Message
);
