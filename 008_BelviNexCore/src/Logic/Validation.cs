/*
 * Defines the exception types the logic layer throws and a fluent Validator. Each Validator check
 * adds an Italian message on failure and returns the same instance so calls chain. ThrowIfInvalid
 * then throws one ValidationException carrying every gathered message, or does nothing when all
 * checks passed.
 */
namespace BelviNex.Core.Logic;

public sealed class ValidationException : Exception
{
    public ValidationException(string message) : base(message) => Errors = [message];
    /// <summary>
    /// Message is the errors joined with single spaces, while Errors keeps them apart.
    /// </summary>
    public ValidationException(IReadOnlyList<string> errors) : base(string.Join(" ", errors)) => Errors = errors;
    public IReadOnlyList<string> Errors { get; }
}

public sealed class ForbiddenException : Exception
{
    public ForbiddenException(string message) : base(message) { }
}

public sealed class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message) { }
}

public sealed class ConcurrencyException : Exception
{
    /// <summary>
    /// Current is optional and null unless the caller passes a value.
    /// </summary>
    public ConcurrencyException(string message, object? current = null) : base(message) => Current = current;
    public object? Current { get; }
}

/// <summary>Accumulo di errori di validazione: si fermano alcuni campi e poi si lancia in blocco.</summary>
public sealed class Validator
{
    private readonly List<string> _errors = [];

    public bool HasErrors => _errors.Count > 0;
    public IReadOnlyList<string> Errors => _errors;

    public Validator Require(string? value, string field, int maxLength = 255)
    {
        // Null, empty or whitespace gives only the required message; length is checked only
        // otherwise, so each call adds at most one message.
        if (string.IsNullOrWhiteSpace(value)) _errors.Add($"{field}: campo obbligatorio.");
        else if (value.Length > maxLength) _errors.Add($"{field}: massimo {maxLength} caratteri.");
        return this;
    }

    public Validator MaxLength(string? value, string field, int maxLength)
    {
        // Null passes; only a present value that is too long fails.
        if (value is not null && value.Length > maxLength) _errors.Add($"{field}: massimo {maxLength} caratteri.");
        return this;
    }

    public Validator OneOf(string? value, IReadOnlyList<string> allowed, string field)
    {
        // Null always fails, and matching is exact and case-sensitive.
        if (value is null || !allowed.Contains(value)) _errors.Add($"{field}: valore non ammesso.");
        return this;
    }

    public Validator Positive(double value, string field)
    {
        // NaN needs its own check because NaN <= 0 is false.
        if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value)) _errors.Add($"{field}: deve essere maggiore di zero.");
        return this;
    }

    public Validator NonNegative(long value, string field)
    {
        if (value < 0) _errors.Add($"{field}: non può essere negativo.");
        return this;
    }

    public Validator Must(bool condition, string message)
    {
        if (!condition) _errors.Add(message);
        return this;
    }

    public Validator Email(string? value, string field)
    {
        if (!string.IsNullOrWhiteSpace(value) &&
            (!value.Contains('@') || value.IndexOf('@') >= value.LastIndexOf('.')))
            _errors.Add($"{field}: indirizzo email non valido.");
        return this;
    }

    public void ThrowIfInvalid()
    {
        // The exception gets the validator's own list, not a copy.
        if (_errors.Count > 0) throw new ValidationException(_errors);
    }
}

public sealed class ConflictException : Exception
{
    public ConflictException(string message) : base(message) { }
}
