/*
 * Records for one site-sync attempt and for the retry and resolve requests, each of which carries
 * an expected version.
 */
namespace BelviNex.Core.Contracts;

public sealed record SiteSyncAttemptDto(
    int Attempt,
    string StartedAt,
    string FinishedAt,
    string State,
    int? StatusCode,
    string Message);

public sealed record SiteSyncRetryRequest(int ExpectedVersion);

public sealed record SiteSyncResolveRequest(int ExpectedVersion, string Outcome, string Note);
