/*
 * Immutable VAT code record with rate, kind, description, optional EcrDepartment and active flag.
 */
namespace BelviNex.Core.Contracts;

public sealed record VatCodeDto(
    string Code,
    double Rate,
    string Kind,
    string Description,
    long? EcrDepartment,
    bool Active);
