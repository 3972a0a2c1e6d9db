namespace BelviNex.Core.Contracts;

/// <summary>
/// DTO anagrafica fornitore.
/// </summary>
public sealed record SupplierDto(
    long Id,
    string Name,
    string? VatNumber,
    string? TaxCode,
    string? Phone,
    string? Email,
    string? Website,
    string? Address,
    string? Zip,
    string? City,
    string? Province,
    string? Country,
    string? PaymentTerms,
    string? WhatsappChannel,
    string? Notes,
    bool Active,
    string? LegacyCode,
    string CreatedAt,
    string UpdatedAt,
    long Version);

/// <summary>
/// Request di creazione o aggiornamento fornitore.
/// </summary>
public sealed record SupplierUpsertRequest(
    string Name,
    string? VatNumber,
    string? TaxCode,
    string? Phone,
    string? Email,
    string? Website,
    string? Address,
    string? Zip,
    string? City,
    string? Province,
    string? Country,
    string? PaymentTerms,
    string? WhatsappChannel,
    string? Notes,
    bool Active,
    long? ExpectedVersion);
