namespace BelviNex.Core.Contracts;

// One row of the server's change log, as seen by a pulling client.
public sealed record ChangeEventDto(
    long Seq,
    string At,
    string Entity,
    string EntityId,
    string Action,
    string SiteCode);
