/*
 * Immutable input carrying a category's name, optional parent id and kind.
 */
namespace BelviNex.Core.Contracts;

public sealed record CategoryUpsertRequest(string Name, long? ParentId, string Kind);
