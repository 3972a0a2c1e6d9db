/*
 * Holds the editable state of a repair form, either new or loaded from an existing repair by From,
 * and turns it into create or update requests. Amounts stay as text until Cents parses them, which
 * raises ValidationException on bad input. ToCreate turns blank text fields into null through
 * Clean. ToUpdate trims most of them, so a blank field is sent as an empty string; only Issue
 * becomes null. Unlock secrets are sent only when at least one is filled, and on update only when
 * UpdateSecrets is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Client.ViewModels;

/// <summary>Stato mutabile del modulo riparazione (nuova o in modifica).</summary>
public sealed partial class RepairDraft : ObservableObject
{
    public long? Id { get; init; }
    public long Version { get; init; }
    /// <summary>
    /// A draft with no Id is a new repair; From always sets Id from the loaded record.
    /// </summary>
    public bool IsNew => Id is null;
    public string Status { get; init; } = "accettato";

    [ObservableProperty] private CustomerDto? _customer;
    [ObservableProperty] private string _newCustomerName = "";
    [ObservableProperty] private string _newCustomerPhone = "";

    [ObservableProperty] private string _deviceType = "Smartphone";
    [ObservableProperty] private string _brand = "";
    [ObservableProperty] private string _model = "";
    [ObservableProperty] private string _imei = "";
    [ObservableProperty] private string _serial = "";
    [ObservableProperty] private string _color = "";
    [ObservableProperty] private string _issue = "";
    [ObservableProperty] private string _cosmeticState = "";
    [ObservableProperty] private string _accessories = "";
    [ObservableProperty] private string _diagnosis = "";
    [ObservableProperty] private string _workPerformed = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _internalNotes = "";

    /// <summary>
    /// Amounts are free text here; ToCreate and ToUpdate parse them to cents on every call, not on
    /// entry.
    /// </summary>
    [ObservableProperty] private string _estimateText = "";
    [ObservableProperty] private string _depositText = "";
    [ObservableProperty] private string _totalText = "";
    [ObservableProperty] private OperatorDto? _technician;
    [ObservableProperty] private DateTime? _promisedDate;

    /// <summary>
    /// From never fills these, so an edited draft starts with them blank and sends nothing unless
    /// the user types a value.
    /// </summary>
    [ObservableProperty] private string _unlockPin = "";
    [ObservableProperty] private string _unlockPattern = "";
    [ObservableProperty] private string _accountInfo = "";
    [ObservableProperty] private bool _updateSecrets;

    /// <summary>Carica la bozza dal dettaglio di una riparazione esistente.</summary>
    public static RepairDraft From(RepairDto r, IEnumerable<OperatorDto> operators)
    {
        // Money texts drop the " €" suffix so they can be edited and parsed back. A missing
        // estimate or total, and a zero deposit, show as empty. Technician is null when
        // TechnicianId matches no operator in the list, and ToUpdate would then send a null
        // technician. The promised timestamp is converted to Iso.Rome and only its date is kept.
        var d = new RepairDraft
        {
            Id = r.Id,
            Version = r.Version,
            Status = r.Status,
            DeviceType = r.DeviceType ?? "",
            Brand = r.Brand ?? "",
            Model = r.Model ?? "",
            Imei = r.Imei ?? "",
            Serial = r.Serial ?? "",
            Color = r.Color ?? "",
            Issue = r.Issue,
            CosmeticState = r.CosmeticState ?? "",
            Accessories = r.Accessories ?? "",
            Diagnosis = r.Diagnosis ?? "",
            WorkPerformed = r.WorkPerformed ?? "",
            Notes = r.Notes ?? "",
            InternalNotes = r.InternalNotes ?? "",
            EstimateText = r.EstimateCents is { } e ? Money.Format(e).Replace(" €", "") : "",
            DepositText = r.DepositCents == 0 ? "" : Money.Format(r.DepositCents).Replace(" €", ""),
            TotalText = r.TotalCents is { } t ? Money.Format(t).Replace(" €", "") : "",
            Technician = operators.FirstOrDefault(o => o.Id == r.TechnicianId),
            PromisedDate = r.PromisedAt is not null && Iso.TryParse(r.PromisedAt, out var p)
                ? TimeZoneInfo.ConvertTime(p, Iso.Rome).Date
                : null,
        };
        return d;
    }

    /// <summary>
    /// Blank text returns null so each caller picks its own default; any other text must parse, or
    /// the exception message starts with the field label, e.g. "Acconto: importo non valido."
    /// </summary>
    private static long? Cents(string text, string field)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        return Money.TryParseCents(text, out var c)
            ? c
            : throw new ValidationException($"{field}: importo non valido.");
    }

    /// <summary>
    /// Null or whitespace-only input gives null; any other value is trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns null only when all three secrets are blank; if just the PIN is filled, the other two
    /// are sent as null through Clean.
    /// </summary>
    private RepairSecretsRequest? Secrets()
    {
        if (string.IsNullOrWhiteSpace(UnlockPin) && string.IsNullOrWhiteSpace(UnlockPattern)
            && string.IsNullOrWhiteSpace(AccountInfo))
        {
            return null;
        }

        return new RepairSecretsRequest(Clean(UnlockPin), Clean(UnlockPattern), Clean(AccountInfo), null);
    }

    private string? Promised()
    {
        if (PromisedDate is not { } d)
        {
            return null;
        }

        // Takes 18:00 of the chosen day with Unspecified kind, so GetUtcOffset reads it as
        // wall-clock time in Iso.Rome and the offset follows daylight saving for that day.
        var local = DateTime.SpecifyKind(d.Date.AddHours(18), DateTimeKind.Unspecified);
        var offset = Iso.Rome.GetUtcOffset(local);
        return Iso.Format(new DateTimeOffset(local, offset));
    }

    /// <summary>Richiesta di creazione dal modulo.</summary>
    public RepairCreateRequest ToCreate(string siteCode, string? idempotencyKey)
    {
        CustomerUpsertRequest? cust = null;
        // A customer picked from search wins; otherwise a new customer is built from the typed
        // name and an optional phone, with fixed defaults for the other fields.
        if (Customer is null)
        {
            if (string.IsNullOrWhiteSpace(NewCustomerName))
            {
                throw new ValidationException("Indica il cliente (ricerca) oppure nome e telefono di un nuovo cliente.");
            }

            cust = new CustomerUpsertRequest("privato", NewCustomerName.Trim(), null, null, null, null, null, null,
                null, Clean(NewCustomerPhone), null, null, null, null, null, null, "IT", null, false, true, null);
        }

        // This check runs after the customer check, so a missing customer is reported first.
        if (string.IsNullOrWhiteSpace(Issue))
        {
            throw new ValidationException("Descrivi il problema segnalato.");
        }

        // Amounts are parsed as the arguments are evaluated, so a bad estimate throws before the
        // deposit is checked. A blank deposit is sent as 0 here, while a blank estimate stays
        // null.
        return new RepairCreateRequest(
            siteCode,
            Customer?.Id,
            cust,
            Clean(DeviceType),
            Clean(Brand),
            Clean(Model),
            Clean(Imei),
            Clean(Serial),
            Clean(Color),
            Issue.Trim(),
            Clean(CosmeticState),
            Clean(Accessories),
            Clean(Notes),
            Clean(InternalNotes),
            Cents(EstimateText, "Preventivo"),
            Cents(DepositText, "Acconto") ?? 0,
            Technician?.Id,
            Promised(),
            Secrets(),
            idempotencyKey,
            "contanti");
    }

    /// <summary>Richiesta di aggiornamento dal modulo, con eventuale cambio di stato.</summary>
    public RepairUpdateRequest ToUpdate(string? status = null, string? eventNote = null, string? cancelReason = null) =>
        new(
            Version,
            status,
            DeviceType.Trim(),
            Brand.Trim(),
            Model.Trim(),
            Imei.Trim(),
            Serial.Trim(),
            Color.Trim(),
            Clean(Issue),
            CosmeticState.Trim(),
            Accessories.Trim(),
            Diagnosis.Trim(),
            WorkPerformed.Trim(),
            Notes.Trim(),
            InternalNotes.Trim(),
            Cents(EstimateText, "Preventivo"),
            Cents(DepositText, "Acconto"),
            Cents(TotalText, "Totale"),
            Technician?.Id,
            Promised(),
            eventNote,
            cancelReason,
            UpdateSecrets ? Secrets() : null,
            "contanti");
}
