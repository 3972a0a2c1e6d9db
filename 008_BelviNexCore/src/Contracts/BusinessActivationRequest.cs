/*
 * Immutable request holding two confirmation flags, an expected revision and an optional note.
 */
namespace BelviNex.Core.Contracts;

public sealed record BusinessActivationRequest(bool Confirmed, bool AcknowledgeDatedDocument, int ExpectedRevision, string? ReviewNote);
