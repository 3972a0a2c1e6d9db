/*
 * Holds an editable copy of a customer record whose fields raise change notifications for binding.
 * From builds it from a CustomerDto, turning null strings into empty ones and matching the kind
 * code against the supplied choices. ToRequest goes the other way: it trims values, turns blank
 * ones back into null and builds the upsert request.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.ViewModels;

/// <summary>Campi della scheda cliente. <see cref="Version"/> per l'optimistic locking.</summary>
public sealed partial class CustomerDraft : ObservableObject
{
    /// <summary>
    /// Null marks a customer not yet saved, and ToRequest then sends no expected version.
    /// </summary>
    public long? Id { get; init; }
    public long Version { get; init; }
    /// <summary>
    /// Null when no choice matches the DTO's kind code, and ToRequest then sends "privato".
    /// </summary>
    [ObservableProperty] private Choice? _kind;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _firstName = "";
    [ObservableProperty] private string _lastName = "";
    [ObservableProperty] private string _companyName = "";
    [ObservableProperty] private string _taxCode = "";
    [ObservableProperty] private string _vatNumber = "";
    [ObservableProperty] private string _sdiCode = "";
    [ObservableProperty] private string _pec = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _phone2 = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _zip = "";
    [ObservableProperty] private string _city = "";
    [ObservableProperty] private string _province = "";
    /// <summary>
    /// New drafts start as IT, and ToRequest also sends IT when the field is left blank.
    /// </summary>
    [ObservableProperty] private string _country = "IT";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _consentMarketing;
    [ObservableProperty] private bool _active = true;

    /// <summary>
    /// Takes the first choice whose Code equals the DTO's kind.
    /// </summary>
    public static CustomerDraft From(CustomerDto c, IReadOnlyList<Choice> kinds) => new()
    {
        Id = c.Id,
        Version = c.Version,
        Kind = kinds.FirstOrDefault(k => k.Code == c.Kind),
        Name = c.Name,
        FirstName = c.FirstName ?? "",
        LastName = c.LastName ?? "",
        CompanyName = c.CompanyName ?? "",
        TaxCode = c.TaxCode ?? "",
        VatNumber = c.VatNumber ?? "",
        SdiCode = c.SdiCode ?? "",
        Pec = c.Pec ?? "",
        Phone = c.Phone ?? "",
        Phone2 = c.Phone2 ?? "",
        Email = c.Email ?? "",
        Address = c.Address ?? "",
        Zip = c.Zip ?? "",
        City = c.City ?? "",
        Province = c.Province ?? "",
        Country = c.Country,
        Notes = c.Notes ?? "",
        ConsentMarketing = c.ConsentMarketing,
        Active = c.Active,
    };

    /// <summary>
    /// Returns null for empty or whitespace-only text, otherwise the trimmed text, so "  Rossi "
    /// becomes "Rossi".
    /// </summary>
    private static string? Clean(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Name falls back from the explicit name to first and last name, then company name, then "".
    /// With FirstName "Anna" and LastName blank, the joined "Anna " cleans to "Anna". With both
    /// blank, the joined " " cleans to null and the company name is tried. Tax code, SDI code and
    /// province are upper-cased after trimming.
    /// </summary>
    public CustomerUpsertRequest ToRequest() => new(
        Kind: Kind?.Code ?? "privato",
        Name: Clean(Name) ?? Clean($"{FirstName} {LastName}") ?? Clean(CompanyName) ?? "",
        FirstName: Clean(FirstName),
        LastName: Clean(LastName),
        CompanyName: Clean(CompanyName),
        TaxCode: Clean(TaxCode)?.ToUpperInvariant(),
        VatNumber: Clean(VatNumber),
        SdiCode: Clean(SdiCode)?.ToUpperInvariant(),
        Pec: Clean(Pec),
        Phone: Clean(Phone),
        Phone2: Clean(Phone2),
        Email: Clean(Email),
        Address: Clean(Address),
        Zip: Clean(Zip),
        City: Clean(City),
        Province: Clean(Province)?.ToUpperInvariant(),
        Country: Clean(Country) ?? "IT",
        Notes: Clean(Notes),
        ConsentMarketing: ConsentMarketing,
        Active: Active,
        ExpectedVersion: Id is null ? null : Version);
}
