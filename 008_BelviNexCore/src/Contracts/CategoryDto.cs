/*
 * Immutable category record whose Children list nests further CategoryDto records, forming a tree.
 */
using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

public sealed record CategoryDto(long Id, string Name, long? ParentId, string Kind, IReadOnlyList<CategoryDto> Children);
