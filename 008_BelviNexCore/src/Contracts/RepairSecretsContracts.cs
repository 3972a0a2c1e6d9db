/*
 * Defines an input record of four nullable strings and an output record that repeats them with
 * origin, creation time and an access count.
 */
namespace BelviNex.Core.Contracts;

public sealed record RepairSecretsRequest(
    string? UnlockPin,
    string? UnlockPattern,
    string? AccountInfo,
    string? Notes);

public sealed record RepairSecretsDto(
    string? UnlockPin,
    string? UnlockPattern,
    string? AccountInfo,
    string? Notes,
    string Origin,
    string CreatedAt,
    int AccessCount);
