using System.Collections.Generic;

namespace BelviNex.Core.Contracts;

// Contratti HTTP headquarters↔terminale.

/// <summary>Errore canonico restituito da un endpoint HTTP.</summary>
public sealed record ApiError(
    string Error,
    IReadOnlyList<string>? Errors = null,
    string? Code = null,
    object? Current = null);

/// <summary>Pagina di una lista HTTP canonica.</summary>
public sealed record Page<T>(IReadOnlyList<T> Items, int Total, int PageNumber, int PageSize);
