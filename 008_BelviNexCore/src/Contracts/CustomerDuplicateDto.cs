namespace BelviNex.Core.Contracts;

/// <summary>
/// Cliente candidato a duplicato per un controllo per telefono / email / TaxCode.
/// </summary>
public sealed record CustomerDuplicateDto(
    long Id,
    string Name,
    string? Phone,
    string? Email,
    string? TaxCode,
    string Reason);
