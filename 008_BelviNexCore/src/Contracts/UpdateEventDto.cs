/*
 * Immutable record of one update event, with its time as a string and a terminal id that may be
 * null.
 */
namespace BelviNex.Core.Contracts;

public sealed record UpdateEventDto(
    long Id,
    string At,
    long? TerminalId,
    string DeviceName,
    string ReleaseVersion,
    string Kind,
    string Message);
