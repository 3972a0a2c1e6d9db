namespace BelviNex.Core.Contracts;

/// <summary>
/// Payload di creazione/modifica anagrafica.
/// </summary>
public sealed record CustomerUpsertRequest(
    string Kind,
    string Name,
    string? FirstName,
    string? LastName,
    string? CompanyName,
    string? TaxCode,
    string? VatNumber,
    string? SdiCode,
    string? Pec,
    string? Phone,
    string? Phone2,
    string? Email,
    string? Address,
    string? Zip,
    string? City,
    string? Province,
    string? Country,
    string? Notes,
    bool ConsentMarketing = false,
    bool Active = true,
    long? ExpectedVersion = null);
