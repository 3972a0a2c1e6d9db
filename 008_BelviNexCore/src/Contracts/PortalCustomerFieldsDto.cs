/*
 * Immutable record of customer identity, contact, address and device fields, each one a
 * non-nullable string, BirthDate included.
 */
namespace BelviNex.Core.Contracts;

public sealed record PortalCustomerFieldsDto(
    string ExternalRef,
    string FullName,
    string FirstName,
    string LastName,
    string TaxCode,
    string Phone,
    string Email,
    string Address,
    string City,
    string PostalCode,
    string Province,
    string BirthDate,
    string SimSerial,
    string Imei);
