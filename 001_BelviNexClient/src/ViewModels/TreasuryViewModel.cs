/*
 * Manages treasury accounts for the client. It loads accounts, unpaid payments and reminders from
 * the API, and shows the transactions of the selected account. It also creates accounts, imports
 * bank statement files in two steps (a preview, then a commit), and allocates part of a
 * transaction to a payment. Changing the selected account drops any pending import preview and
 * reloads that account's transactions. CommitImport works only on a preview that Import produced,
 * and it sends just the rows the user left selected.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Logic;

namespace BelviNex.Client.ViewModels;

public sealed partial class TreasuryViewModel : ViewModelBase, INavigationAware
{
    public ObservableCollection<TreasuryAccountDto> Accounts { get; } = new();
    public ObservableCollection<TreasuryTransactionDto> Transactions { get; } = new();
    public ObservableCollection<AdminPaymentDto> Payments { get; } = new();
    public ObservableCollection<PaymentReminderDto> Reminders { get; } = new();
    public ObservableCollection<ImportRowChoice> ImportRows { get; } = new();
    public IReadOnlyList<string> Purposes { get; } = ["operativo", "imposte", "riserva", "personale", "altro"];

    [ObservableProperty] private TreasuryAccountDto? _account;
    [ObservableProperty] private TreasuryTransactionDto? _transaction;
    [ObservableProperty] private AdminPaymentDto? _payment;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _purpose = "operativo";
    [ObservableProperty] private string _opening = "0";
    [ObservableProperty] private DateTime? _openingDate = Iso.BusinessToday;
    [ObservableProperty] private string _allocationAmount = "";
    [ObservableProperty] private string _allocationNote = "";
    [ObservableProperty] private bool _confirmAmbiguous;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private TreasuryImportPreview? _preview;
    /// <summary>
    /// These two fields hold the idempotency key for the last attempted allocation and the inputs
    /// it was made for, so that a retry of the same allocation sends the same key.
    /// </summary>
    private string? _allocateKey;
    private string? _allocateFingerprint;

    public TreasuryViewModel(AppServices app) : base(app) { }
    public void OnNavigatedTo() => Reload();
    [RelayCommand] private Task Reload() => RunAsync(async () =>
    {
        var previous = Account?.Id;
        Replace(Accounts, await Api.GetAsync<List<TreasuryAccountDto>>("api/v1/treasury/accounts"));
        // This keeps the earlier selection if its Id is still in the list, and otherwise falls
        // back to the first account, or to null when there are none. Assigning Account can trigger
        // OnAccountChanged and reload transactions.
        Account = Accounts.FirstOrDefault(x => x.Id == previous) ?? Accounts.FirstOrDefault();
        // Only payments still owed are kept: AmountCents 10000 with PaidCents 4000 stays, while
        // 10000 with 10000 is dropped.
        Replace(Payments, (await Api.GetAsync<List<AdminPaymentDto>>("api/v1/admin/payments")).Where(x => x.PaidCents < x.AmountCents));
        Replace(Reminders, await Api.GetAsync<List<PaymentReminderDto>>("api/v1/admin/reminders"));
        // Balances are split by the Personal flag, so every account is counted in exactly one of
        // the two totals.
        Summary = $"Aziendale {Money.Format(Accounts.Where(x => !x.Personal).Sum(x => x.BalanceCents))} · Personale {Money.Format(Accounts.Where(x => x.Personal).Sum(x => x.BalanceCents))} · Scadenze entro 30 giorni {Reminders.Count}";
    });

    /// <summary>
    /// Any preview belongs to the account that was selected before, so it is discarded along with
    /// its row choices.
    /// </summary>
    partial void OnAccountChanged(TreasuryAccountDto? value)
    {
        Preview = null;
        ImportRows.Clear();
        _ = LoadTransactions();
    }

    private async Task LoadTransactions()
    {
        if (Account is null) { Transactions.Clear(); return; }
        var id = Account.Id;
        await RunAsync(async () =>
        {
            var rows = await Api.GetAsync<List<TreasuryTransactionDto>>($"api/v1/treasury/accounts/{id}/transactions");
            // If the user switched accounts while the request was running, these rows belong to
            // the old account and are ignored.
            if (Account?.Id == id) Replace(Transactions, rows);
        }, null, true);
    }

    [RelayCommand] private async Task CreateAccount()
    {
        // Input is checked before any request is sent. The date is sent as yyyy-MM-dd.
        if (!Money.TryParseCents(Opening, out var cents) || OpeningDate is null) { Notifier.Warning("Saldo o data iniziale non validi."); return; }
        await RunAsync(async () => { await Api.PostAsync<TreasuryAccountDto>("api/v1/treasury/accounts", new TreasuryAccountRequest(Name, Purpose, cents, OpeningDate.Value.ToString("yyyy-MM-dd"))); Name = ""; await Reload(); }, "Conto creato.");
    }

    [RelayCommand] private async Task Import()
    {
        // The Id is captured here so the check after the upload can compare against the account
        // the file was sent for.
        if (Account is null) return; var id = Account.Id;
        var path = Dialogs.OpenFile("Movimenti bancari|*.csv;*.xls;*.xlsx", "Importa movimenti: prima l'anteprima");
        if (path is null) return;
        await RunAsync(async () =>
        {
            await using var stream = File.OpenRead(path);
            var preview = await Api.UploadFormAsync<TreasuryImportPreview>($"api/v1/treasury/accounts/{id}/preview", Path.GetFileName(path), stream);
            // The preview is applied only if the same account is still selected.
            if (Account?.Id != id) return;
            Preview = preview;
            // This resets the ambiguity confirmation so that a confirmation given for an earlier
            // preview does not carry over to this one.
            ConfirmAmbiguous = false;
            Replace(ImportRows, Preview.Rows.Select(x => new ImportRowChoice(x)));
        }, "Anteprima pronta. Verifica le righe selezionate.");
    }

    [RelayCommand] private async Task CommitImport()
    {
        // A preview whose status is "completato" is not committed a second time.
        if (Preview is null || Preview.Status == "completato") return;
        // The preview is captured because Preview can be cleared by an account change while the
        // request is awaited.
        var preview = Preview;
        var selected = ImportRows.Where(x => x.Selected).Select(x => x.Row.Row).ToArray();
        if (!Dialogs.Confirm($"Importare {selected.Length} movimenti nel conto selezionato?", "Conferma")) return;
        await RunAsync(async () =>
        {
            var result = await Api.PostAsync<TreasuryImportPreview>($"api/v1/treasury/imports/{preview.Id}/commit", new TreasuryImportCommitRequest(selected, ConfirmAmbiguous));
            // Reload runs before Preview is set, because reselecting the account in Reload can
            // clear Preview and ImportRows.
            await Reload();
            Preview = result;
            Replace(ImportRows, result.Rows.Select(x => new ImportRowChoice(x)));
        }, "Movimenti importati.");
    }

    [RelayCommand] private async Task Allocate()
    {
        // The amount must parse and be greater than zero.
        if (Transaction is null || Payment is null || !Money.TryParseCents(AllocationAmount, out var amount) || amount <= 0) { Notifier.Warning("Seleziona movimento, scadenza e importo da abbinare."); return; }
        var transaction = Transaction; var payment = Payment;
        // Example: transaction 12, payment 34 at version 5, amount 2500 and note "x" give
        // "12:34:5:2500:x". A change in any part produces a new key.
        var fingerprint = $"{transaction.Id}:{payment.Id}:{payment.Version}:{amount}:{AllocationNote}";
        if (_allocateFingerprint != fingerprint) { _allocateFingerprint = fingerprint; _allocateKey = NewIdempotencyKey(); }
        // The key and fingerprint are cleared only after a successful post, so the next
        // allocation, even one with identical inputs, gets a fresh key.
        await RunAsync(async () => { await Api.PostAsync<AdminPaymentDto>($"api/v1/treasury/transactions/{transaction.Id}/allocate", new TreasuryAllocationRequest(payment.Id, amount, payment.Version, _allocateKey!, Clean(AllocationNote))); _allocateKey = null; _allocateFingerprint = null; await Reload(); }, "Pagamento abbinato. L'eventuale residuo resta disponibile per altre scadenze.");
    }
}
