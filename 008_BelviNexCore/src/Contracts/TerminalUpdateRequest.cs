/*
 * Record carrying a terminal's new name and site with the caller's expected version.
 */
namespace BelviNex.Core.Contracts;

public sealed record TerminalUpdateRequest(string Name, string SiteCode, long ExpectedVersion);
