/*
 * Backs the administration screen: payment deadlines, operators, terminals and the audit log, each
 * shown in its own collection and filled from the REST API. Navigation re-evaluates the permission
 * flags and then loads every section the current user may see. Change notifications reload only
 * the affected section. Each write command sends its request, then reloads its list so later edits
 * carry a fresh version, and then restores the selection by Id.
 */
using System.Collections.ObjectModel;
using System.IO;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

/// <summary>Scadenze, operatori, postazioni e audit. Ogni sezione usa permessi API distinti; il client li rispecchia per nascondere ciò che non serve.</summary>
public sealed partial class AdminViewModel : ViewModelBase, INavigationAware, IChangeAware
{
    /// <summary>
    /// Each of these collections is filled wholesale through Replace, never item by item, so
    /// bindings see one refresh per load.
    /// </summary>
    public ObservableCollection<AdminPaymentDto> Payments { get; } = [];
    public ObservableCollection<OperatorDto> Operators { get; } = [];
    public ObservableCollection<TerminalDto> Terminals { get; } = [];
    public ObservableCollection<SiteDto> Sites { get; } = [];
    public ObservableCollection<AuditEntryDto> Audit { get; } = [];

    /// <summary>
    /// These category codes are fixed on the client; NewPayment preselects the first one, "fitto".
    /// </summary>
    public IReadOnlyList<Choice> Categories { get; } = Choice.From(["fitto", "stipendio", "f24", "fornitore", "utenza", "tasse", "avviso_ade"]);
    public IReadOnlyList<Choice> RecurrenceChoices { get; } = Choice.From(Recurrences.All);
    /// <summary>
    /// The first entry has an empty code and means "no filter": LoadPaymentsAsync then omits the
    /// status query string entirely.
    /// </summary>
    public IReadOnlyList<Choice> PaymentStatusFilters { get; } =
    [
        new Choice("", "Tutte"),
        Choice.Of("da_pagare"),
        Choice.Of("parziale"),
        Choice.Of("scaduto"),
        Choice.Of("pagato"),
    ];
    public IReadOnlyList<Choice> RoleChoices { get; } = Choice.From(Roles.All);

    /// <summary>Elenco dei permessi disponibili mostrato nel pannello operatori: i nomi riflettendo lo stesso enum delle regole API.</summary>
    public IReadOnlyList<string> PermissionNames { get; } = Enum.GetNames<Permission>();

    [ObservableProperty] public partial Choice PaymentStatusFilter { get; set; }
    [ObservableProperty] public partial AdminPaymentDto? SelectedPayment { get; set; }
    [ObservableProperty] public partial AdminPaymentDraft? PaymentDraft { get; set; }
    /// <summary>
    /// Sum of the unpaid residuals (amount minus paid) of non-paid deadlines due within seven
    /// business days, recomputed on every payments load.
    /// </summary>
    [ObservableProperty] public partial long DueSoonCents { get; set; }
    [ObservableProperty] public partial OperatorDto? SelectedOperator { get; set; }
    [ObservableProperty] public partial OperatorDraft? OperatorDraft { get; set; }
    [ObservableProperty] public partial TerminalDto? SelectedTerminal { get; set; }
    [ObservableProperty] public partial SiteDto? ApproveSite { get; set; }
    [ObservableProperty] public partial string AuditEntity { get; set; } = "";
    /// <summary>
    /// Index of the visible tab; this class only stores it.
    /// </summary>
    [ObservableProperty] public partial int SelectedTab { get; set; }
    public UpdatesViewModel Updates { get; }
    public SiteAdminViewModel SiteAdmin { get; }

    public string PermissionNamesText => "Permessi disponibili: " + string.Join(", ", PermissionNames);

    public AdminViewModel(AppServices app) : base(app)
    {
        // Set before anything loads: LoadPaymentsAsync reads PaymentStatusFilter.Code without a
        // null check.
        PaymentStatusFilter = PaymentStatusFilters[0];
        Updates = new UpdatesViewModel(app);
        SiteAdmin = new SiteAdminViewModel(app);
    }

    public bool IsEditingPayment => PaymentDraft is not null;
    public bool IsEditingOperator => OperatorDraft is not null;
    /// <summary>
    /// These flags are computed on every read and raise no change event of their own; OnNavigatedTo
    /// notifies them explicitly.
    /// </summary>
    public bool CanOperators => Can(Permission.OperatorsManage);
    public bool CanTerminals => Can(Permission.TerminalsManage);
    public bool CanAudit => Can(Permission.AuditView);

    public void OnNavigatedTo()
    {
        // Permissions may differ since the last visit, so the bindings that show or hide the
        // sections are told to re-read the flags.
        foreach (var p in new[] { nameof(CanOperators), nameof(CanTerminals), nameof(CanAudit) })
            OnPropertyChanged(p);
        // Fire-and-forget: navigation returns at once while the sections load in the background.
        _ = LoadAllAsync();
    }

    /// <summary>
    /// Only payments, terminals and operators react to change events; sites and audit refresh only
    /// on navigation or explicit reload.
    /// </summary>
    public void OnChange(ChangeEventDto change)
    {
        if (change.Entity == "admin_payment") _ = LoadPaymentsAsync();
        if (change.Entity == "terminal")      _ = LoadTerminalsAsync();
        if (change.Entity == "operator")      _ = LoadOperatorsAsync();
    }

    private async Task LoadAllAsync()
    {
        // Sites are fetched once per view model lifetime; a non-empty list is reused on later
        // navigations.
        if (Sites.Count == 0)
        {
            // A failed sites call leaves Sites empty, so it is retried on the next navigation, and
            // drafts or approvals simply find no matching site.
            try { Replace(Sites, await Api.GetAsync<List<SiteDto>>("api/v1/sites")); }
            catch (ApiException) { /* le sedi mancanti non bloccano il resto */ }
        }
        // Payments are loaded for every user; the other sections are loaded one after another and
        // only when the matching permission flag is true.
        await LoadPaymentsAsync();
        if (CanOperators) await LoadOperatorsAsync();
        if (CanTerminals) await LoadTerminalsAsync();
        if (CanAudit) await LoadAuditAsync();
    }

    // ---------- Scadenze ----------

    [RelayCommand]
    private Task ReloadPayments() => LoadPaymentsAsync();

    private async Task LoadPaymentsAsync()
    {
        await RunAsync(async () =>
        {
            // For example, a filter code "scaduto" yields "?status=scaduto"; the "Tutte" entry
            // yields no query string.
            var filter = string.IsNullOrEmpty(PaymentStatusFilter.Code) ? "" : "?status=" + PaymentStatusFilter.Code;
            var list = await Api.GetAsync<List<AdminPaymentDto>>("api/v1/admin/payments" + filter);
            // The Id is saved before Replace; if the reloaded list no longer contains it, the
            // selection becomes null.
            var keepId = SelectedPayment?.Id;
            Replace(Payments, list);
            SelectedPayment = Payments.FirstOrDefault(p => p.Id == keepId);
            // The ordinal comparison works because both dates use fixed-width yyyy-MM-dd, so text
            // order matches date order; overdue items compare lower and are included.
            var limit = Iso.BusinessToday.AddDays(7).ToString("yyyy-MM-dd");
            // Example: a non-paid deadline of 10000 cents with 2500 already paid, due within the
            // week, adds 7500 to the total.
            DueSoonCents = Payments.Where(p => p.Status != "pagato"
                                               && string.CompareOrdinal(p.DueDate, limit) <= 0)
                                   .Sum(p => p.AmountCents - p.PaidCents);
        }, null, true);
    }

    [RelayCommand]
    private void NewPayment()
        => PaymentDraft = new AdminPaymentDraft { Category = Categories[0], Recurrence = RecurrenceChoices[0] };

    [RelayCommand]
    private void EditPayment()
    {
        if (SelectedPayment is null) return;
        // The draft is built against the same choice lists and sites, so its pickers can point at
        // items the combo boxes contain.
        PaymentDraft = AdminPaymentDraft.From(SelectedPayment, Categories, RecurrenceChoices, Sites);
    }

    [RelayCommand]
    private void CancelPayment() => PaymentDraft = null;

    [RelayCommand]
    private async Task SavePayment()
    {
        if (PaymentDraft is null) return;
        AdminPaymentUpsertRequest request;
        // Validation runs before any network call; a ValidationException is shown both in Error
        // and as a notification, and nothing is sent.
        try { request = PaymentDraft.ToRequest(); }
        catch (ValidationException ex) { Error = ex.Message; Notifier.Error(ex.Message); return; }

        await RunAsync(async () =>
        {
            // A draft without Id is new and is POSTed; otherwise it is PUT to its own URL.
            var saved = PaymentDraft.Id is null
                ? await Api.PostAsync<AdminPaymentDto>("api/v1/admin/payments", request)
                : await Api.PutAsync<AdminPaymentDto>($"api/v1/admin/payments/{PaymentDraft.Id}", request);
            PaymentDraft = null;
            // Optimistic locking: la lista va ricaricata per rinnovare la versione, altrimenti il
            // prossimo tentativo di modifica rispondente "conflitto" senza motivo apparente.
            await LoadPaymentsAsync();
            // Falls back to the server's returned object when the active status filter hides the
            // saved item from the reloaded list.
            SelectedPayment = Payments.FirstOrDefault(p => p.Id == saved.Id) ?? saved;
        }, "Scadenza salvata.");
    }

    [RelayCommand]
    private async Task Pay()
    {
        if (SelectedPayment is null) return;
        // The prompt is prefilled with the residual, formatted without the euro suffix so that it
        // can be parsed back as is.
        var residual = SelectedPayment.AmountCents - SelectedPayment.PaidCents;
        var text = Dialogs.Prompt("Registra pagamento",
            $"Importo pagato per «{SelectedPayment.Description}» (residuo {Money.Format(residual)}):",
            Money.Format(residual).Replace(" €", ""));
        // A cancelled prompt, unparsable text or a non-positive amount ends the command without a
        // request.
        if (text is null || !Money.TryParseCents(text, out var amount) || amount <= 0) return;

        await RunAsync(async () =>
        {
            // The final string joins payment Id, current version and amount, so a repeated
            // submission of the same amount against the same version produces identical text.
            var updated = await Api.PostAsync<AdminPaymentDto>(
                $"api/v1/admin/payments/{SelectedPayment.Id}/pay",
                new AdminPaymentPayRequest(amount, null, null, SelectedPayment.Version,
                    "manual:" + SelectedPayment.Id + ":" + SelectedPayment.Version + ":" + amount));
            await LoadPaymentsAsync();
            SelectedPayment = Payments.FirstOrDefault(p => p.Id == updated.Id) ?? updated;
        }, "Pagamento registrato.");
    }

    [RelayCommand]
    private async Task AttachPaymentDocument()
    {
        if (SelectedPayment is null) return;
        var file = Dialogs.OpenFile("Documenti|*.pdf;*.jpg;*.jpeg;*.png|Tutti i file|*.*", "Allega F24, ricevuta o avviso");
        if (file is null) return;

        await RunAsync(async () =>
        {
            // The stream is disposed when the lambda ends, after the upload has completed or
            // failed.
            await using var stream = File.OpenRead(file);
            // Only .pdf, in any case, is labelled application/pdf; images and every other
            // extension go up as application/octet-stream.
            await Api.UploadAsync("admin_payment", SelectedPayment.Id, Path.GetFileName(file), stream,
                Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/octet-stream");
        }, "Documento allegato.");
    }

    /// <summary>Storico riconciliazioni: mostra i pagamenti registrati, manuali o abbinati a un movimento, e le eventuali revoche.</summary>
    [RelayCommand]
    private async Task PaymentHistory()
    {
        if (SelectedPayment is null) return;
        await RunAsync(async () =>
        {
            var events = await Api.GetAsync<List<PaymentEventDto>>($"api/v1/admin/payments/{SelectedPayment.Id}/history");
            // The prompt serves only as a read-only viewer of the history, one event per line; its
            // return value is ignored.
            Dialogs.Prompt("Storico pagamenti", "Pagamenti registrati (gli allegati da soli non saldano la scadenza)",
                string.Join(Environment.NewLine, events.Select(x =>
                    $"{x.PaidAt} · {Money.Format(x.AmountCents)} · {(x.BankTransactionId is null ? "manuale" : "movimento " + x.BankTransactionId)} · {x.Note} · {(x.VoidedAt is null ? "valido" : "REVOCATO: " + x.VoidReason)}")));
        });
    }

    /// <summary>Revoca di un pagamento: corregge l'abbinamento senza cancellare lo storico né disporre un rimborso bancario, che non esiste. Chiede l'evento dal registro, perché un pagamento può matchare più movimenti.</summary>
    [RelayCommand]
    private async Task RevokePayment()
    {
        if (SelectedPayment is null) return;
        // Captured once so the target payment stays fixed even if the selection changes while the
        // dialogs are open.
        var payment = SelectedPayment;
        await RunAsync(async () =>
        {
            // Events already voided are filtered out; only live entries can be offered for
            // revocation.
            var events = (await Api.GetAsync<List<PaymentEventDto>>($"api/v1/admin/payments/{payment.Id}/history")).Where(x => x.VoidedAt is null).ToList();
            if (events.Count == 0) { Notifier.Warning("Nessun pagamento revocabile nel registro."); return; }
            var summary = string.Join("\n", events.Select(x => $"{x.Id} · {x.PaidAt} · {Money.Format(x.AmountCents)} · {x.Note}"));
            var raw = Dialogs.Prompt("Revoca pagamento", $"Inserisci l'ID del pagamento da revocare:\n{summary}");
            // The typed Id must be numeric and belong to one of the listed live events, otherwise
            // the command stops silently.
            if (!long.TryParse(raw, out var eventId) || events.All(x => x.Id != eventId)) return;

            var reason = Dialogs.Prompt("Motivo revoca", "La revoca corregge l'abbinamento, conserva lo storico e non dispone un rimborso bancario.");
            // A reason is mandatory; an empty or whitespace answer aborts before the void request.
            if (string.IsNullOrWhiteSpace(reason)) return;
            // The payment's version travels with the void request, and the key text "void:" plus
            // the event Id is the same for repeated attempts on one event.
            await Api.PostAsync<AdminPaymentDto>($"api/v1/admin/payments/{payment.Id}/history/{eventId}/void",
                new PaymentVoidRequest("void:" + eventId, reason, payment.Version));
            await LoadPaymentsAsync();
        }, "Pagamento revocato nel registro.");
    }

    [RelayCommand]
    private async Task Series(string? active)
    {
        if (SelectedPayment is null) return;
        // The parameter arrives as text; only exactly "true" selects the activation message, any
        // other value the stop message, and it is also used verbatim in the URL.
        var message = active == "true"
            ? "Attivare le scadenze per i prossimi 90 giorni? Verifica che non esista già una serie equivalente."
            : "Interrompere le generazioni future? Le scadenze già create restano da gestire.";
        if (!Dialogs.Confirm(message, "Conferma")) return;
        await RunAsync(async () =>
        {
            await Api.PostAsync($"api/v1/admin/payments/{SelectedPayment.Id}/series/{active}", null);
            await LoadPaymentsAsync();
        }, "Ricorrenza aggiornata.");
    }

    // ---------- Operatori ----------

    private async Task LoadOperatorsAsync()
    {
        await RunAsync(async () => Replace(Operators, await Api.GetAsync<List<OperatorDto>>("api/v1/operators")), null, true);
    }

    [RelayCommand]
    private void NewOperator()
        => OperatorDraft = new OperatorDraft { Role = RoleChoices[0], Site = Sites.FirstOrDefault(s => s.Code == SiteCode) };

    [RelayCommand]
    private void EditOperator()
    {
        if (SelectedOperator is null) return;
        OperatorDraft = OperatorDraft.From(SelectedOperator, RoleChoices, Sites);
    }

    [RelayCommand]
    private void CancelOperator() => OperatorDraft = null;

    [RelayCommand]
    private async Task SaveOperator()
    {
        if (OperatorDraft is null) return;
        OperatorUpsertRequest request;
        try { request = OperatorDraft.ToRequest(); }
        catch (ValidationException ex) { Error = ex.Message; Notifier.Error(ex.Message); return; }

        await RunAsync(async () =>
        {
            var saved = OperatorDraft.Id is null
                ? await Api.PostAsync<OperatorDto>("api/v1/operators", request)
                : await Api.PutAsync<OperatorDto>($"api/v1/operators/{OperatorDraft.Id}", request);
            OperatorDraft = null;
            await LoadOperatorsAsync();
            SelectedOperator = Operators.FirstOrDefault(o => o.Id == saved.Id) ?? saved;
            // Il PIN provvisorio è visibile una volta soltanto: va comunicato a voce.
            if (request.Pin is not null)
                Dialogs.Alert($"PIN provvisorio impostato per {saved.DisplayName}: comunicarlo a voce. Al primo accesso dovrà sceglierne uno personale.", "Operatore");
        }, "Operatore salvato.");
    }

    // ---------- Postazioni ----------

    [RelayCommand]
    private Task ReloadTerminals() => LoadTerminalsAsync();

    private async Task LoadTerminalsAsync()
    {
        await RunAsync(async () =>
        {
            var keepId = SelectedTerminal?.Id;
            var list = await Api.GetAsync<List<TerminalDto>>("api/v1/terminals");
            // Prima le richieste in attesa: sono quelle che richiedono un'azione dell'amministrazione.
            Replace(Terminals, list.OrderBy(t => t.Status == "pending" ? 0 : t.Status == "approved" ? 1 : 2)
                                   .ThenBy(t => t.Name));
            SelectedTerminal = Terminals.FirstOrDefault(t => t.Id == keepId);
        }, null, true);
    }

    [RelayCommand]
    private async Task ApproveTerminal()
    {
        // Approval needs both a selected terminal and a target site; ApproveSite is prefilled by
        // OnSelectedTerminalChanged.
        if (SelectedTerminal is null || ApproveSite is null) return;
        var terminal = SelectedTerminal;
        if (!Dialogs.Confirm(
                $"Approvare la postazione «{terminal.Name}» (codice {terminal.PairingCode}) per la sede {ApproveSite.Name}? Verifica che il codice corrisponda a quello mostrato sulla postazione.",
                "Approvazione postazione"))
            return;

        await RunAsync(async () =>
        {
            await Api.PostAsync<TerminalDto>($"api/v1/terminals/{terminal.Id}/approve",
                new TerminalApproveRequest(ApproveSite.Code, null));
            await LoadTerminalsAsync();
        }, "Postazione approvata.");
    }

    [RelayCommand]
    private async Task RevokeTerminal()
    {
        if (SelectedTerminal is null) return;
        var terminal = SelectedTerminal;
        // Revoking the terminal this client runs on asks for an extra confirmation before the
        // ordinary one.
        if (terminal.Id == App.Settings.Machine.TerminalId
            && !Dialogs.Confirm("Stai revocando QUESTA postazione: al prossimo avvio servirà un nuovo abbinamento. Continuare?", "Attenzione"))
            return;
        if (!Dialogs.Confirm($"Revocare la postazione «{terminal.Name}»? Non potrà più collegarsi finché non viene abbinata e approvata di nuovo.", "Revoca postazione"))
            return;

        await RunAsync(async () =>
        {
            await Api.PostAsync<TerminalDto>($"api/v1/terminals/{terminal.Id}/revoke", null);
            await LoadTerminalsAsync();
        }, "Postazione revocata.");
    }

    [RelayCommand]
    private async Task RenameTerminal()
    {
        if (SelectedTerminal is null) return;
        var terminal = SelectedTerminal;
        var name = Dialogs.Prompt("Nome postazione", "Nuovo nome:", terminal.Name);
        if (string.IsNullOrWhiteSpace(name)) return;

        await RunAsync(async () =>
        {
            await Api.PutAsync<TerminalDto>($"api/v1/terminals/{terminal.Id}",
                new TerminalUpdateRequest(name.Trim(), ApproveSite?.Code ?? terminal.SiteCode, terminal.Version));
            await LoadTerminalsAsync();
        }, "Postazione aggiornata.");
    }

    // ---------- Audit ----------

    [RelayCommand]
    private Task ReloadAudit() => LoadAuditAsync();

    private async Task LoadAuditAsync()
    {
        await RunAsync(async () =>
        {
            // The base URL already has a query string, so the filter is appended with "&"; the
            // entity text is trimmed and URL-escaped.
            var filter = string.IsNullOrWhiteSpace(AuditEntity) ? "" : "&entity=" + Uri.EscapeDataString(AuditEntity.Trim());
            Replace(Audit, await Api.GetAsync<List<AuditEntryDto>>("api/v1/audit?limit=300" + filter));
        }, null, true);
    }

    /// <summary>
    /// IsEditingPayment and IsEditingOperator are computed from the drafts, so each draft change
    /// re-announces them.
    /// </summary>
    partial void OnPaymentDraftChanged(AdminPaymentDraft? value) => OnPropertyChanged(nameof(IsEditingPayment));
    partial void OnOperatorDraftChanged(OperatorDraft? value) => OnPropertyChanged(nameof(IsEditingOperator));
    partial void OnSelectedTerminalChanged(TerminalDto? value)
    {
        // Clearing the selection keeps the previous ApproveSite; otherwise it becomes the
        // terminal's site, or the primary site when that code is unknown.
        if (value is not null)
            ApproveSite = Sites.FirstOrDefault(s => s.Code == value.SiteCode) ?? Sites.FirstOrDefault(s => s.IsPrimary);
    }
}
