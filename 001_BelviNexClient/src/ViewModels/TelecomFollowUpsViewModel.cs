/*
 * Drives the telecom follow-up screen. Reload fetches reminders filtered by a date and text query,
 * and selecting a reminder loads that case's settings and event history through OpenAsync.
 * SaveSettings and Complete write to the case, then refresh both the list and the case. Two
 * sequence counters let a newer call discard the results of an older one still in flight. A
 * replacing flag stops the automatic case load while the list is rebuilt.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Client.ViewModels;

public sealed partial class TelecomFollowUpsViewModel : ViewModelBase
{
    /// <summary>
    /// Date string sent as the "through" filter; it defaults to 60 days after the business date.
    /// </summary>
    [ObservableProperty] private string _through;
    [ObservableProperty] private string _query;
    [ObservableProperty] private TelecomReminderRow? _selected;
    [ObservableProperty] private TelecomFollowUpSettingsDto? _settings;
    [ObservableProperty] private string _contractEnd;
    [ObservableProperty] private string _callbackAt;
    [ObservableProperty] private int _noticeDays;
    [ObservableProperty] private bool? _contactConsent;
    [ObservableProperty] private string _consentNote;
    [ObservableProperty] private Choice? _outcome;
    [ObservableProperty] private string _resultNote;
    [ObservableProperty] private string _nextCheckOn;
    /// <summary>
    /// Incremented by each OpenAsync; a response is applied only if no later OpenAsync has started.
    /// </summary>
    private int _loadSequence;
    /// <summary>
    /// Same guard as _loadSequence, for ReloadAsync.
    /// </summary>
    private int _listSequence;
    /// <summary>
    /// Last completion request not yet confirmed by the server, kept so a retry can reuse its
    /// idempotency key.
    /// </summary>
    private TelecomFollowUpCompleteRequest? _pending;
    /// <summary>
    /// True while the list is replaced, so OnSelectedChanged does not open a case for the restored
    /// selection.
    /// </summary>
    private bool _replacing;

    public TelecomFollowUpsViewModel(AppServices app) : base(app)
    {
        _through = Iso.BusinessToday.AddDays(60).ToString("yyyy-MM-dd");
        _query = ""; _contractEnd = ""; _callbackAt = ""; _noticeDays = 30;
        _consentNote = ""; _resultNote = ""; _nextCheckOn = "";
        Reminders = []; History = []; NoticeChoices = [7, 15, 30, 60];
        Outcomes = [
            new Choice("reviewed", "Verifica interna"),
            new Choice("contacted", "Cliente contattato"),
            new Choice("no_answer", "Nessuna risposta"),
            new Choice("dismissed", "Promemoria archiviato")
        ];
    }

    public ObservableCollection<TelecomReminderRow> Reminders { get; }
    public ObservableCollection<TelecomFollowUpEventDto> History { get; }
    public IReadOnlyList<int> NoticeChoices { get; }
    public IReadOnlyList<Choice> Outcomes { get; }
    public bool HasSettings => Settings is not null;
    public string CaseText => Settings is { } value
        ? $"Pratica {value.CaseId} · {value.CustomerName ?? "Cliente da completare"} · {value.Carrier} · {value.SiteCode}"
        : "Seleziona un promemoria oppure apri le scadenze dalla scheda Pratiche.";
    /// <summary>
    /// Requires the selected reminder's case to match the loaded settings, so it stays false while
    /// OpenAsync has Settings cleared or is still loading another case.
    /// </summary>
    public bool CanComplete => Settings is { } value && Selected?.Item.CaseId == value.CaseId;

    [RelayCommand]
    private Task Reload() => ReloadAsync();

    private Task ReloadAsync() => RunAsync(async () =>
    {
        // Selection key and case id are captured before the await so the same reminder can be
        // reselected in the new list.
        var seq = ++_listSequence;
        var key = Selected?.Item.ScheduleKey;
        var id = Selected?.Item.CaseId;
        var path = "api/v1/telecom/reminders?pageSize=100";
        if (Clean(Through) is { } through)
        {
            path += "&through=" + Uri.EscapeDataString(through);
        }

        if (Clean(Query) is { } query)
        {
            path += "&q=" + Uri.EscapeDataString(query);
        }

        var response = await Api.GetAllPagesAsync<TelecomReminderDto>(path);
        // A newer Reload started while this one waited, so its results win.
        if (seq != _listSequence)
        {
            return;
        }

        // The try/finally resets the flag even if Replace throws.
        _replacing = true;
        try
        {
            Replace(Reminders, response.Items.Select(x => new TelecomReminderRow(x)));
            // Matches on both case id and schedule key; with no match the selection becomes null.
            Selected = Reminders.FirstOrDefault(x => x.Item.CaseId == id && x.Item.ScheduleKey == key);
        }
        finally
        {
            _replacing = false;
        }
    }, null, true);

    public Task OpenAsync(long id) => RunAsync(async () =>
    {
        // Clearing Settings first makes CanComplete false until this case's data is applied.
        var seq = ++_loadSequence;
        Settings = null;
        History.Clear();
        var settings = await Api.GetAsync<TelecomFollowUpSettingsDto>($"api/v1/telecom/cases/{id}/follow-up");
        var history = await Api.GetAllPagesAsync<TelecomFollowUpEventDto>(
            $"api/v1/telecom/cases/{id}/follow-up/history?pageSize=100");
        // A later OpenAsync was started, for example by a quicker reselection, so these results
        // are dropped.
        if (seq != _loadSequence)
        {
            return;
        }

        Settings = settings;
        ContractEnd = settings.ContractEnd ?? "";
        CallbackAt = settings.CallbackAt ?? "";
        NoticeDays = settings.NoticeDays;
        ContactConsent = settings.ContactConsent;
        ConsentNote = settings.ConsentNote ?? "";
        Replace(History, history.Items);
        ResultNote = "";
        NextCheckOn = "";
        Outcome = Outcomes[0];
        // Loading a case forgets any pending completion, so the next Complete gets a fresh key.
        _pending = null;
    }, null, true);

    [RelayCommand]
    private Task SaveSettings() => RunAsync(async () =>
    {
        if (Settings is not { } current)
        {
            return;
        }

        var request = new TelecomFollowUpSettingsRequest(current.Version, Clean(ContractEnd), Clean(CallbackAt),
            NoticeDays, ContactConsent, Clean(ConsentNote));
        await Api.PutAsync<TelecomFollowUpSettingsDto>($"api/v1/telecom/cases/{current.CaseId}/follow-up", request);
        // Reload runs first and restores the selection without reopening the case; OpenAsync then
        // reloads the case with its new version.
        await ReloadAsync();
        await OpenAsync(current.CaseId);
    }, "Scadenze e scelta di ricontatto salvate.", false);

    [RelayCommand]
    private Task Complete() => RunAsync(async () =>
    {
        if (!CanComplete || Settings is not { } current || Selected is not { } row || Outcome is null)
        {
            return;
        }

        if (!Dialogs.Confirm("Registrare l'esito indicato? Questa operazione aggiorna solo il promemoria interno e non contatta il cliente.",
                "Registra esito"))
        {
            return;
        }

        // Built with an empty RequestId so it can be compared with _pending regardless of key.
        var request = new TelecomFollowUpCompleteRequest(current.Version, row.Item.ScheduleKey, Outcome.Code,
            ResultNote.Trim(), Clean(NextCheckOn), "");
        // If an earlier post failed and the fields are unchanged, the equality holds and the same
        // key is resent; any edit produces a new key.
        if (_pending is null || _pending with { RequestId = "" } != request)
        {
            _pending = request with { RequestId = NewIdempotencyKey() };
        }

        await Api.PostAsync<TelecomFollowUpEventDto>($"api/v1/telecom/cases/{current.CaseId}/follow-up/complete", _pending);
        // Cleared only after the post succeeds.
        _pending = null;
        await ReloadAsync();
        await OpenAsync(current.CaseId);
    }, "Esito registrato nello storico.", false);

    partial void OnSelectedChanged(TelecomReminderRow? value)
    {
        OnPropertyChanged(nameof(CanComplete));
        // Only user selections open the case; the programmatic reselection during Reload is
        // skipped.
        if (!_replacing && value is not null)
        {
            _ = OpenAsync(value.Item.CaseId);
        }
    }

    partial void OnSettingsChanged(TelecomFollowUpSettingsDto? value)
    {
        // These computed properties depend on Settings and must be re-announced by hand.
        OnPropertyChanged(nameof(HasSettings));
        OnPropertyChanged(nameof(CaseText));
        OnPropertyChanged(nameof(CanComplete));
    }
}

/// <summary>
/// Display adapter for a reminder: any Kind other than "contract" shows as a scheduled check, and a
/// null consent shows as still to be verified.
/// </summary>
public sealed record TelecomReminderRow(TelecomReminderDto Item)
{
    public string Kind => Item.Kind == "contract" ? "Fine vincolo" : "Controllo programmato";
    public string Consent => Item.ContactConsent switch
    {
        true => "Autorizzato",
        false => "Negato",
        null => "Da verificare"
    };
}
