/*
 * Immutable request naming a release version and mode, optional terminal and pilot terminal ids,
 * and whether to include the server.
 */
namespace BelviNex.Core.Contracts;

public sealed record UpdateAssignRequest(
    string ReleaseVersion,
    string Mode,
    long? TerminalId,
    long? PilotTerminalId,
    bool IncludeServer);
