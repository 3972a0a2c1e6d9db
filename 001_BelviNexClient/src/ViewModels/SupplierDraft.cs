/*
 * Holds the editable fields of the supplier form as bindable properties, loaded from a SupplierDto
 * by From and turned back into a SupplierUpsertRequest by ToRequest. On the way in, null strings
 * become empty strings for binding; on the way out, blank fields become null and the rest are
 * trimmed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.ViewModels;

/// <summary>Bozza dei campi del form anagrafica fornitore — separata dall'entità di domanda.</summary>
public sealed partial class SupplierDraft : ObservableObject
{
    /// <summary>
    /// The toolkit generates a notifying public property from each field, such as Name from _name.
    /// All strings start empty so bindings never get null.
    /// </summary>
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _vatNumber = "";
    [ObservableProperty] private string _taxCode = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _website = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _zip = "";
    [ObservableProperty] private string _city = "";
    [ObservableProperty] private string _province = "";
    [ObservableProperty] private string _paymentTerms = "";
    [ObservableProperty] private string _whatsappChannel = "";
    [ObservableProperty] private string _notes = "";
    /// <summary>
    /// New drafts start active.
    /// </summary>
    [ObservableProperty] private bool _active = true;

    /// <summary>Id fornitore per <c>PUT</c>; <c>null</c> per creazione.</summary>
    public long? Id { get; init; }

    /// <summary>
    /// Stays 0 for a new draft and is sent back only when Id is set.
    /// </summary>
    public long Version { get; init; }

    /// <summary>
    /// Name is copied as it is, while every other string is coalesced to "".
    /// </summary>
    public static SupplierDraft From(SupplierDto s) => new()
    {
        Id = s.Id,
        Version = s.Version,
        Name = s.Name,
        VatNumber = s.VatNumber ?? "",
        TaxCode = s.TaxCode ?? "",
        Phone = s.Phone ?? "",
        Email = s.Email ?? "",
        Website = s.Website ?? "",
        Address = s.Address ?? "",
        Zip = s.Zip ?? "",
        City = s.City ?? "",
        Province = s.Province ?? "",
        PaymentTerms = s.PaymentTerms ?? "",
        WhatsappChannel = s.WhatsappChannel ?? "",
        Notes = s.Notes ?? "",
        Active = s.Active
    };

    /// <summary>
    /// For example, " MI " gives "MI" and "   " gives null.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Name is only trimmed, so a blank name goes out as "". Province is cleaned and upper-cased,
    /// so " mi " becomes "MI". The country is always "IT", and the last argument is null when
    /// creating a supplier.
    /// </summary>
    public SupplierUpsertRequest ToRequest() =>
        new(
            Name.Trim(),
            Clean(VatNumber),
            Clean(TaxCode),
            Clean(Phone),
            Clean(Email),
            Clean(Website),
            Clean(Address),
            Clean(Zip),
            Clean(City),
            Clean(Province)?.ToUpperInvariant(),
            "IT",
            Clean(PaymentTerms),
            Clean(WhatsappChannel),
            Clean(Notes),
            Active,
            Id is null ? null : Version);
}
