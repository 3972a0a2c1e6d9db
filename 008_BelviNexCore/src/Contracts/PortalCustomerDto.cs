using System.Text.Json.Serialization;

namespace BelviNex.Core.Contracts;

/// <summary>
/// Record anagrafico del portale.
/// </summary>
public sealed record PortalCustomerDto(
    long Id,
    string Portal,
    [property: JsonPropertyName("site_code")] string SiteCode,
    [property: JsonPropertyName("external_ref")] string ExternalRef,
    [property: JsonPropertyName("full_name")] string FullName,
    [property: JsonPropertyName("first_name")] string FirstName,
    [property: JsonPropertyName("last_name")] string LastName,
    [property: JsonPropertyName("tax_code")] string TaxCode,
    string Phone,
    string Email,
    string Address,
    string City,
    [property: JsonPropertyName("postal_code")] string PostalCode,
    string Province,
    [property: JsonPropertyName("birth_date")] string BirthDate,
    [property: JsonPropertyName("sim_serial")] string SimSerial,
    string Imei,
    [property: JsonPropertyName("source_path")] string SourcePath,
    [property: JsonPropertyName("customer_id")] long? CustomerId,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("updated_at")] string UpdatedAt);
