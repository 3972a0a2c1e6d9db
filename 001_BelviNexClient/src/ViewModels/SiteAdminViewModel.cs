/*
 * Lets an administrator load, edit and send back the website's shared trade-in quote tables, price
 * rules and two site settings, and lets them view the supplier price-list inbox. The DTO classes
 * mirror the JSON used by the site-sync admin endpoints. They store money as whole cents and add
 * euro wrappers that the serializer skips. Load fetches each section only when the user holds its
 * permission and keeps one revision per section. SaveQuotes and SaveSettings send that revision
 * back as expectedRevision and adopt the revision returned. A section can be saved only after it
 * has loaded successfully.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Security;

namespace BelviNex.Client.ViewModels;

// Contratti stabili ERP/CMS: quotatori e parametri generali.
public sealed class SiteQuoteResponse
{
    public long Revision { get; set; }
    public SiteQuoteConfig Config { get; set; } = new();
}

public sealed class SiteQuoteConfig
{
    public long TradeDeductionCents { get; set; }
    public long CashDeductionCents { get; set; }
    public string SourceUpdatedAt { get; set; } = "";
    public List<SiteTradeRow> Quotes { get; set; } = [];
    public List<SitePriceRule> Rules { get; set; } = [];
}

public sealed class SiteTradeRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Model { get; set; } = "iPhone";
    public int StorageGb { get; set; } = 128;
    public string Condition { get; set; } = "Buono";
    public bool Functional { get; set; } = true;
    public bool Active { get; set; } = true;
    public bool Automatic { get; set; }
    public long? SourceCents { get; set; }
    public long? TradeInCents { get; set; }
    public long? CashCents { get; set; }
    [JsonIgnore]
    public decimal? SourceEuro { get => SourceCents.HasValue ? SourceCents.Value / 100m : null; set => SourceCents = value.HasValue ? (long)Math.Round(value.Value * 100) : null; }
    [JsonIgnore]
    public decimal? TradeEuro { get => TradeInCents.HasValue ? TradeInCents.Value / 100m : null; set => TradeInCents = value.HasValue ? (long)Math.Round(value.Value * 100) : null; }
    [JsonIgnore]
    public decimal? CashEuro { get => CashCents.HasValue ? CashCents.Value / 100m : null; set => CashCents = value.HasValue ? (long)Math.Round(value.Value * 100) : null; }
}

// Le regole usano esclusivamente percentuale + importo fisso, come nel gateway.
public sealed class SitePriceRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "Nuova regola";
    public string Target { get; set; } = "repair";
    public long MinCents { get; set; }
    /// <summary>
    /// Null means there is no upper bound; MinCents cannot be null and defaults to zero.
    /// </summary>
    public long? MaxCents { get; set; }
    public decimal Percent { get; set; }
    public long AddCents { get; set; }
    public bool Active { get; set; } = true;
    public string Brand { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Same rounding as the trade row wrappers; 2.5 euro stores 250 cents.
    /// </summary>
    [JsonIgnore] public decimal MinEuro { get => MinCents / 100m; set => MinCents = (long)Math.Round(value * 100); }
    [JsonIgnore] public decimal? MaxEuro { get => MaxCents.HasValue ? MaxCents.Value / 100m : null; set => MaxCents = value.HasValue ? (long)Math.Round(value.Value * 100) : null; }
    [JsonIgnore] public decimal AddEuro { get => AddCents / 100m; set => AddCents = (long)Math.Round(value * 100); }
}

public sealed class SiteSettingResponse
{
    public long Revision { get; set; }
    public SiteSettingValues Settings { get; set; } = new();
}

public sealed class SiteSettingValues
{
    public string OrderWhatsapp { get; set; } = "";
    public string FooterText { get; set; } = "";
}

public sealed class SiteSupplierInboxResponse { public List<SiteSupplierInboxItem> Items { get; set; } = []; }
public sealed class SiteSupplierInboxItem
{
    public string Id { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Filename { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// Milliseconds since the Unix epoch, mapped explicitly from the received_at field.
    /// </summary>
    [JsonPropertyName("received_at")] public long ReceivedAt { get; set; }
    public string Status { get; set; } = "";
    /// <summary>
    /// Converted to local time and shown with the current culture's short date and short time
    /// pattern.
    /// </summary>
    public string ReceivedLabel => DateTimeOffset.FromUnixTimeMilliseconds(ReceivedAt).ToLocalTime().ToString("g");
    /// <summary>
    /// Any status other than archived, including an empty one, shows as pending; likewise any
    /// channel other than email shows as an upload.
    /// </summary>
    public string StatusLabel => Status == "archived" ? "Archiviato" : "Da elaborare";
    public string ChannelLabel => Channel == "email" ? "Email" : "Caricamento";
}

public sealed partial class SiteAdminViewModel : ViewModelBase
{
    /// <summary>
    /// Last loaded quote config, reused as the body of SaveQuotes, so fields not edited here, such
    /// as SourceUpdatedAt, go back as they were loaded.
    /// </summary>
    private SiteQuoteConfig? config;
    /// <summary>
    /// Revisions returned by the server and sent back as expectedRevision, so a save made meanwhile
    /// by someone else can be detected.
    /// </summary>
    private long quoteRevision;
    private long settingsRevision;
    [ObservableProperty] private bool quotesLoaded;
    [ObservableProperty] private bool settingsLoaded;
    public ObservableCollection<SiteSupplierInboxItem> Inbox { get; } = [];
    public ObservableCollection<SiteTradeRow> Quotes { get; } = [];
    public ObservableCollection<SitePriceRule> Rules { get; } = [];
    /// <summary>
    /// Deductions are edited in euro and converted to cents on save; 100 is only the value shown
    /// before a load.
    /// </summary>
    [ObservableProperty] private decimal tradeDeduction = 100;
    [ObservableProperty] private decimal cashDeduction = 100;
    [ObservableProperty] private string orderWhatsapp = "";
    [ObservableProperty] private string footerText = "";
    [ObservableProperty] private string state = "Premi Carica dal sito. I dati sono condivisi con il CMS; serve il collegamento approvato e la relativa delega sul sito.";
    public SiteAdminViewModel(AppServices app) : base(app) { }

    /// <summary>
    /// The inbox is gated by the customer-edit permission, not by a site permission.
    /// </summary>
    public bool CanInbox => Can(Permission.CustomersEdit);
    public bool CanQuotes => Can(Permission.SiteQuotesEdit);
    public bool CanSettings => Can(Permission.SiteSettingsEdit);

    [RelayCommand]
    private Task Load() => RunAsync(async () =>
    {
        List<string> errors = [];
        List<string> loaded = [];
        // Carica solo le risorse autorizzate. Mantiene aggiornabile l'altra
        // sezione, ad esempio per una delega limitata alle sole impostazioni.
        if (CanQuotes)
        {
            // Each section has its own try, so a failure in one still lets the others load and be
            // saved.
            try
            {
                var q = await Api.GetAsync<SiteQuoteResponse>("api/v1/site-sync/admin/quotes");
                // Kept so that SaveQuotes can write the edited rows and deductions back into this
                // same object.
                config = q.Config;
                quoteRevision = q.Revision;
                TradeDeduction = config.TradeDeductionCents / 100m;
                CashDeduction = config.CashDeductionCents / 100m;
                Replace(Quotes, config.Quotes);
                Replace(Rules, config.Rules);
                QuotesLoaded = true;
                loaded.Add("quotatori");
            }
            catch (Exception e)
            {
                // Clearing the flag blocks SaveQuotes; the previous rows and config stay in memory
                // but cannot be posted.
                QuotesLoaded = false;
                errors.Add("Quotatori: " + e.Message);
            }
        }
        if (CanSettings)
        {
            try
            {
                var s = await Api.GetAsync<SiteSettingResponse>("api/v1/site-sync/admin/site_settings");
                settingsRevision = s.Revision;
                OrderWhatsapp = s.Settings.OrderWhatsapp;
                FooterText = s.Settings.FooterText;
                SettingsLoaded = true;
                loaded.Add("impostazioni");
            }
            catch (Exception e)
            {
                SettingsLoaded = false;
                errors.Add("Impostazioni: " + e.Message);
            }
        }
        if (CanInbox)
        {
            try
            {
                var inbox = await Api.GetAsync<SiteSupplierInboxResponse>("api/v1/site-sync/admin/supplier_inbox");
                Replace(Inbox, inbox.Items);
                loaded.Add("ricezione listini");
            }
            catch (Exception e)
            {
                // The inbox is emptied on failure because it has no save path whose stale data
                // could matter.
                Inbox.Clear();
                errors.Add("Listini: " + e.Message);
            }
        }
        // Example: if quotes load and settings fail, the state shows "Aggiornati: quotatori. …" on
        // one line, then "Impostazioni: " followed by the exception message.
        State = (loaded.Count > 0 ? "Aggiornati: " + string.Join(", ", loaded) + ". Le modifiche verranno applicate solo con Salva.\n" : "")
            + string.Join("\n", errors);
    }, null);

    [RelayCommand]
    private async Task SaveQuotes()
    {
        // Returns without any message when the user lacks permission, when quotes did not load, or
        // before any config exists.
        if (!CanQuotes || !QuotesLoaded || config is null) return;
        // Limits are in euro and inclusive, from 0 to 100000, which is at most 10,000,000 cents.
        if (TradeDeduction < 0 || TradeDeduction > 100000 || CashDeduction < 0 || CashDeduction > 100000)
        { Notifier.Warning("Trattenute fuori limite."); return; }
        // 12.50 euro becomes 1250 cents; these values are written into config before the
        // confirmation is asked.
        config.TradeDeductionCents = (long)Math.Round(TradeDeduction * 100);
        config.CashDeductionCents = (long)Math.Round(CashDeduction * 100);
        // Copies the current rows into new lists, but the row objects themselves stay shared with
        // the bound collections.
        config.Quotes = [.. Quotes];
        config.Rules = [.. Rules];
        if (!Dialogs.Confirm($"Applicare al sito {Quotes.Count} configurazioni e {Rules.Count} regole?\nTrattenuta permuta {TradeDeduction:C}; acquisto {CashDeduction:C}.\nLe regole si applicano ai prezzi di riferimento e non si accumulano. Un salvataggio concorrente verrà rifiutato.", "Salva quotatori condivisi")) return;
        await RunAsync(async () =>
        {
            // The confirmation text says a concurrent save is refused, and expectedRevision is
            // what lets the server tell. On success, the returned revision replaces the local one
            // so the next save is accepted.
            var saved = await Api.PostAsync<SiteQuoteResponse>("api/v1/site-sync/admin/quotes", new { expectedRevision = quoteRevision, config });
            quoteRevision = saved.Revision;
            State = $"Quotatori salvati sul sito, versione {quoteRevision}.";
        }, "Quotatori aggiornati.");
    }

    [RelayCommand]
    private async Task SaveSettings()
    {
        // No field validation here; both strings are sent exactly as edited.
        if (!CanSettings || !SettingsLoaded) return;
        if (!Dialogs.Confirm("Applicare WhatsApp ordini e testo del footer al sito?", "Impostazioni sito")) return;
        await RunAsync(async () =>
        {
            var saved = await Api.PostAsync<SiteSettingResponse>("api/v1/site-sync/admin/site_settings", new
            {
                expectedRevision = settingsRevision,
                settings = new { orderWhatsapp = OrderWhatsapp, footerText = FooterText }
            });
            settingsRevision = saved.Revision;
            State = "Impostazioni del sito salvate.";
        }, "Impostazioni aggiornate.");
    }

    /// <summary>
    /// New rows start with a fresh GUID id and the defaults set in their classes.
    /// </summary>
    [RelayCommand] private void AddQuote() => Quotes.Add(new());
    [RelayCommand] private void AddRule() => Rules.Add(new());
}
