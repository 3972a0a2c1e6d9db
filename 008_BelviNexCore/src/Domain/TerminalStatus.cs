/*
 * Three lowercase English string constants for a terminal's status.
 */
namespace BelviNex.Core.Domain;

public static class TerminalStatus
{
    public const string Pending = "pending";
    public const string Approved = "approved";
    public const string Revoked = "revoked";
}
