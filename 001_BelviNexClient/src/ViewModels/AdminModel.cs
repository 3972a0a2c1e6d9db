/*
 * Holds editable form state for an operator and for an administrative payment, bound to WPF
 * through the toolkit's observable properties. Each draft is built from a server DTO by From,
 * which matches role, site, category and recurrence by code against the supplied lists. ToRequest
 * then validates the draft and turns it into an upsert request, throwing ValidationException with
 * a user-facing message when a check fails. Operator rule exceptions are kept as free text in
 * ExtraGrant and ExtraDeny. MobileAlertsEnabled both reads and rewrites that text, so a change to
 * either string or to the role must re-notify it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

/// <summary>Operatore in elaborazione: nessun n-a-n, un ruolo e una sede.</summary>
public sealed partial class OperatorDraft : ObservableObject
{
    [ObservableProperty]
    private string _username = "";

    [ObservableProperty]
    private string _displayName = "";

    [ObservableProperty]
    private Choice? _role;

    [ObservableProperty]
    private SiteDto? _site;

    /// <summary>Vuoto su un operatore esistente: il PIN non si riapre in chiaro, si reimposta.</summary>
    [ObservableProperty]
    private string _pin = "";

    [ObservableProperty]
    private bool _active = true;

    [ObservableProperty]
    private string _extraGrant = "";

    [ObservableProperty]
    private string _extraDeny = "";

    public long? Id { get; init; }
    public long Version { get; init; }

    /// <summary>
    /// Riflette il diritto MobileAlertsReceive, salvo la regola
    /// dell’operatore che prevale. La spunta registra solo
    /// l’eccezione rispetto al diritto normale del ruolo.
    /// </summary>
    public bool MobileAlertsEnabled
    {
        get
        {
            // A deny entry wins over both the role and any grant; otherwise the administrator role
            // has the right by default.
            if (SplitRules(ExtraDeny).Contains("MobileAlertsReceive")) return false;
            return Role?.Code == "amministratore"
                || SplitRules(ExtraGrant).Contains("MobileAlertsReceive");
        }
        set
        {
            // The setter strips the right from both lists and then appends it to exactly one, so
            // they never hold it together; for example, grant "A, MobileAlertsReceive" set to
            // false becomes grant "A" and deny "MobileAlertsReceive".
            var grants = SplitRules(ExtraGrant).Where(x => x != "MobileAlertsReceive").ToList();
            var denies = SplitRules(ExtraDeny).Where(x => x != "MobileAlertsReceive").ToList();
            if (value) grants.Add("MobileAlertsReceive");
            else denies.Add("MobileAlertsReceive");
            ExtraGrant = string.Join(", ", grants);
            ExtraDeny = string.Join(", ", denies);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Generated setters notify only their own property, so these hooks re-notify the computed
    /// MobileAlertsEnabled whenever one of its inputs changes.
    /// </summary>
    partial void OnRoleChanged(Choice? value) => OnPropertyChanged(nameof(MobileAlertsEnabled));
    partial void OnExtraGrantChanged(string value) => OnPropertyChanged(nameof(MobileAlertsEnabled));
    partial void OnExtraDenyChanged(string value) => OnPropertyChanged(nameof(MobileAlertsEnabled));

    /// <summary>
    /// Role and site become null when no entry matches the DTO's code; the PIN is left empty, so
    /// saving without typing one sends no PIN.
    /// </summary>
    public static OperatorDraft From(OperatorDto o, IReadOnlyList<Choice> roles, IEnumerable<SiteDto> sites) => new()
    {
        Id = o.Id,
        Version = o.Version,
        Username = o.Username,
        DisplayName = o.DisplayName,
        Role = roles.FirstOrDefault(r => r.Code == o.Role),
        Site = sites.FirstOrDefault(s => s.Code == o.SiteCode),
        Active = o.Active,

        ExtraGrant = string.Join(", ", o.ExtraGrant),
        ExtraDeny = string.Join(", ", o.ExtraDeny),
    };

    public OperatorUpsertRequest ToRequest()
    {
        if (string.IsNullOrWhiteSpace(Username))
            throw new ValidationException("Indica il nome utente.");
        if (string.IsNullOrWhiteSpace(DisplayName))
            throw new ValidationException("Indica il nome visualizzato.");
        // A new operator (no Id) must supply an acceptable PIN; an existing one may leave it
        // empty, which sends null, but any text typed is still checked.
        if (Id is null && !PasswordHasher.IsAcceptablePin(Pin))
            throw new ValidationException("PIN provvisorio: da 4 a 12 cifre, non banale (da cambiare al primo accesso).");
        if (Pin.Length > 0 && !PasswordHasher.IsAcceptablePin(Pin))
            throw new ValidationException("PIN: da 4 a 12 cifre, non banale.");

        // The username is trimmed and lowercased (" Mario.R " becomes "mario.r"); a missing role
        // falls back to "operatore", and the version is sent only for an existing record.
        return new OperatorUpsertRequest(
            Username.Trim().ToLowerInvariant(),
            DisplayName.Trim(),
            Role?.Code ?? "operatore",
            Site?.Code,
            Pin.Length == 0 ? null : Pin,
            Active,
            SplitRules(ExtraGrant),
            SplitRules(ExtraDeny),
            Id is null ? null : Version);
    }

    /// <summary>
    /// Commas, semicolons and spaces all separate entries and empty pieces are dropped, so "A,
    /// B;;C" yields A, B and C; the lists are joined back with ", ".
    /// </summary>
    internal static IReadOnlyList<string> SplitRules(string value) => value.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

/// <summary>Pagamento in elaborazione.</summary>
public sealed partial class AdminPaymentDraft : ObservableObject
{
    [ObservableProperty]
    private Choice? _category;

    [ObservableProperty]
    private string _description = "";

    [ObservableProperty]
    private string _counterpart = "";

    [ObservableProperty]
    private string _amountText = "";

    [ObservableProperty]
    private DateTime? _dueDate = Iso.BusinessToday;

    [ObservableProperty]
    private Choice? _recurrence;

    [ObservableProperty]
    private SiteDto? _site;

    [ObservableProperty]
    private string _notes = "";

    /// <summary>Personale: Dati escluso via contratto, non via vista.</summary>
    [ObservableProperty]
    private bool _personal;

    public long? Id { get; init; }
    public long Version { get; init; }

    public static AdminPaymentDraft From(
        AdminPaymentDto p,
        IReadOnlyList<Choice> categories,
        IReadOnlyList<Choice> recurrences,
        IEnumerable<SiteDto> sites) => new()
        {
            Id = p.Id,
            Version = p.Version,
            Personal = p.Personal,
            Category = categories.FirstOrDefault(c => c.Code == p.Category),
            Description = p.Description,
            Counterpart = p.Counterpart ?? "",
            AmountText = Money.Format(p.AmountCents).Replace(" €", ""),
            DueDate = DateTime.TryParse(p.DueDate, out var d) ? d : null,
            Recurrence = recurrences.FirstOrDefault(r => r.Code == p.Recurrence),
            Site = sites.FirstOrDefault(s => s.Code == p.SiteCode),
            Notes = p.Notes ?? "",
        };

    public AdminPaymentUpsertRequest ToRequest()
    {
        if (string.IsNullOrWhiteSpace(Description))
            throw new ValidationException("Indica la descrizione.");
        // Zero, negative and unparseable amounts are all refused.
        if (!Money.TryParseCents(AmountText, out var cents) || cents <= 0)
            throw new ValidationException("Importo non valido.");
        if (DueDate is null)
            throw new ValidationException("Indica la scadenza.");

        // A missing category and recurrence fall back to "fornitore" and "nessuna"; a blank
        // counterpart and blank notes are sent as null, and the date is sent as yyyy-MM-dd text.
        return new AdminPaymentUpsertRequest(
            Category?.Code ?? "fornitore",
            Description.Trim(),
            string.IsNullOrWhiteSpace(Counterpart) ? null : Counterpart.Trim(),
            cents,
            DueDate.Value.ToString("yyyy-MM-dd"),
            Recurrence?.Code ?? "nessuna",
            Site?.Code,
            string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
            Id is null ? null : Version,
            Personal,
            null);
    }
}
