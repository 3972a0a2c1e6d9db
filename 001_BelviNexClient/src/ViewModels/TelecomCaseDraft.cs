/*
 * Holds the editable state of a telecom case for a form, as observable properties that the view
 * can bind to. From turns a saved case into a draft: it matches code values to the given choice
 * lists and turns cent amounts into plain text. ToRequest goes the other way. It checks the
 * carrier and the numeric texts, throws ValidationException on bad input, and builds the upsert
 * request with default codes for any empty selections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Client.ViewModels;

/// <summary>Stato modificabile di una pratica.</summary>
public sealed partial class TelecomCaseDraft : ObservableObject
{
    public long? Id { get; init; }
    /// <summary>
    /// Sent back in the request only when Id is set, so a new draft never carries a version.
    /// </summary>
    public long Version { get; init; }
    public long? SaleId { get; init; }

    /// <summary>
    /// For a loaded case this holds a placeholder built from only the case's customer id, name and
    /// tax code. Every other field is filled with fixed defaults.
    /// </summary>
    [ObservableProperty] private CustomerDto? _customer;
    [ObservableProperty] private string _carrier = "";
    [ObservableProperty] private TelecomOfferDto? _offer;
    [ObservableProperty] private string _offerName = "";
    [ObservableProperty] private Choice? _kind;
    [ObservableProperty] private Choice? _operation;
    [ObservableProperty] private string _phoneNumber = "";
    [ObservableProperty] private string _simSerial = "";
    [ObservableProperty] private string _oldSimSerial = "";
    [ObservableProperty] private string _originCarrier = "";
    [ObservableProperty] private string _contractEnd = "";
    [ObservableProperty] private string _callbackAt = "";
    /// <summary>
    /// The amount and count fields are kept as free text while editing and are parsed only in
    /// ToRequest.
    /// </summary>
    [ObservableProperty] private string _installmentsText = "";
    [ObservableProperty] private string _installmentText = "";
    [ObservableProperty] private string _upfrontText = "";
    [ObservableProperty] private Choice? _paymentMethod;
    [ObservableProperty] private Choice? _status;
    [ObservableProperty] private string _commissionText = "";
    [ObservableProperty] private string _externalRef = "";
    [ObservableProperty] private string _notes = "";

    /// <summary>
    /// Each choice is found by matching its Code, so a code missing from its list leaves that
    /// selection null. Amounts are formatted with " €" stripped so the text can be parsed again. A
    /// zero upfront becomes empty text, and in ToRequest empty upfront text becomes 0 again.
    /// </summary>
    public static TelecomCaseDraft From(
        TelecomCaseDto c,
        IReadOnlyList<Choice> kinds,
        IReadOnlyList<Choice> operations,
        IReadOnlyList<Choice> statuses,
        IReadOnlyList<Choice> payments,
        IEnumerable<TelecomOfferDto> offers)
        => new()
        {
            Id = c.Id,
            Version = c.Version,
            SaleId = c.SaleId,
            OldSimSerial = c.OldSimSerial ?? "",
            OriginCarrier = c.OriginCarrier ?? "",
            ContractEnd = c.ContractEnd ?? "",
            CallbackAt = c.CallbackAt ?? "",
            Carrier = c.Carrier,
            Offer = offers.FirstOrDefault(o => o.Id == c.OfferId),
            OfferName = c.OfferName ?? "",
            Kind = kinds.FirstOrDefault(k => k.Code == c.Kind),
            Operation = operations.FirstOrDefault(o => o.Code == c.Operation),
            PhoneNumber = c.PhoneNumber ?? "",
            SimSerial = c.SimSerial ?? "",
            InstallmentsText = c.Installments?.ToString() ?? "",
            InstallmentText = c.InstallmentCents is null ? "" : Money.Format(c.InstallmentCents.Value).Replace(" €", ""),
            UpfrontText = c.UpfrontCents == 0 ? "" : Money.Format(c.UpfrontCents).Replace(" €", ""),
            PaymentMethod = payments.FirstOrDefault(p => p.Code == c.PaymentMethod),
            Status = statuses.FirstOrDefault(s => s.Code == c.Status),
            CommissionText = c.CommissionCents is null ? "" : Money.Format(c.CommissionCents.Value).Replace(" €", ""),
            ExternalRef = c.ExternalRef ?? "",
            Notes = c.Notes ?? "",
            Customer = c.CustomerId is { } cid ? new CustomerDto(cid, "privato", c.CustomerName ?? "", null, null, null, c.CustomerTaxCode, null, null, null, null, null, null, null, null, null, null, "IT", null, false, false, true, null, "", "", 0) : null
        };

    /// <summary>
    /// Blank or whitespace-only input becomes null; any other input is trimmed.
    /// </summary>
    static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Empty text means "no amount" and returns null. Text that Money.TryParseCents rejects throws
    /// an error naming the field, for example "Rata: importo non valido.".
    /// </summary>
    static long? Cents(string? text, string field)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!Money.TryParseCents(text, out var cents)) throw new ValidationException($"{field}: importo non valido.");
        return cents;
    }

    /// <summary>Costruisce la richiesta di salvataggio validando il gestore e gli importi.</summary>
    public TelecomCaseUpsertRequest ToRequest(string siteCode)
    {
        // The carrier is the only required field; it is checked before any parsing.
        if (string.IsNullOrWhiteSpace(Carrier)) throw new ValidationException("Indica il gestore.");
        int? installments = null;
        if (!string.IsNullOrWhiteSpace(InstallmentsText))
        {
            // Non-blank text must parse as an int, so "3" becomes 3 while "3 rate" throws.
            if (!int.TryParse(InstallmentsText, out var n)) throw new ValidationException("Numero rate non valido.");
            installments = n;
        }
        // Empty selections fall back to "mobile", "nuova_linea" and "bozza". A blank offer name
        // falls back to the selected offer's name. The amounts are parsed in argument order, so
        // the first invalid one is the one reported.
        return new TelecomCaseUpsertRequest(
            siteCode,
            Customer?.Id,
            SaleId,
            Carrier.Trim(),
            Offer?.Id,
            Clean(OfferName) ?? Offer?.Name,
            Kind?.Code ?? "mobile",
            Operation?.Code ?? "nuova_linea",
            Clean(PhoneNumber),
            Clean(SimSerial),
            null,
            null,
            installments,
            Cents(InstallmentText, "Rata"),
            Cents(UpfrontText, "Anticipo") ?? 0,
            PaymentMethod?.Code,
            Status?.Code ?? "bozza",
            null,
            Cents(CommissionText, "Provvigione"),
            Clean(ExternalRef),
            Clean(Notes),
            Id is null ? null : Version,
            Clean(OldSimSerial),
            Clean(OriginCarrier),
            Clean(ContractEnd),
            Clean(CallbackAt));
    }
}
