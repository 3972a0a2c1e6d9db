/*
 * Reports an initial database version, counts keyed by name, and a message.
 */
namespace BelviNex.Core.Contracts;

public sealed record InitialDatabaseResult(
    string Version,
    IReadOnlyDictionary<string, long> Counts,
    string Message);
