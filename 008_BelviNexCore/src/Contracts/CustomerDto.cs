/*
 * Holds one customer's identity, contact, tax and status fields as an immutable record compared by
 * value.
 */
namespace BelviNex.Core.Contracts;

/// <summary>
/// CreatedAt and UpdatedAt are unparsed strings.
/// </summary>
public sealed record CustomerDto(long Id, string Kind, string Name, string FirstName, string LastName, string CompanyName, string TaxCode, string VatNumber, string SdiCode, string Pec, string Phone, string Phone2, string Email, string Address, string Zip, string City, string Province, string Country, string Notes, bool ConsentMarketing, bool IsSupplier, bool Active, string LegacyCode, string CreatedAt, string UpdatedAt, long Version);
