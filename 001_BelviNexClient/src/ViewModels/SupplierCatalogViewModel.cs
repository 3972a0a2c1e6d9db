/*
 * Drives the supplier price-list screen: it fills a searchable catalog of selling offers, lists
 * imported PDF price lists, and loads one import into editable rows for review, pricing, saving,
 * activation or withdrawal. It also uploads new PDFs, downloads the stored file, triggers site
 * pull and publish operations, and edits the supplier mailbox settings. The shown import is kept
 * in `detail`, and Save, Activate, Withdraw and Original do nothing until Open or Import has set
 * it. SaveMailAsync likewise needs LoadMail to have filled `mail` first. After every server
 * change, RefreshCore reloads the lists.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Security;
using Microsoft.Win32;

namespace BelviNex.Client.ViewModels;
public sealed partial class SupplierCatalogViewModel : ViewModelBase
{
    const string Root = "api/v1/supplier-catalog";
    /// <summary>
    /// Full offer list from the server; Catalog only ever holds the search-filtered projection of
    /// it.
    /// </summary>
    List<SupplierSellingOffer> all = [];
    /// <summary>
    /// Last import shown; its Document.Id builds the action URLs and its Revision is sent back with
    /// every review, publish and withdraw request.
    /// </summary>
    SupplierImportDetail? detail;
    /// <summary>
    /// Last mailbox settings received; its Revision is sent on save.
    /// </summary>
    SupplierMailSettings? mail;
    public ObservableCollection<SupplierSellingRow> Catalog { get; } = [];
    public ObservableCollection<SupplierImportInfo> Imports { get; } = [];
    public ObservableCollection<SupplierEditRow> Rows { get; } = [];
    public IReadOnlyList<Choice> VatChoices { get; } = [new("net","IVA esclusa"), new("gross","IVA inclusa"), new("unknown","Da verificare")];
    public IReadOnlyList<Choice> AvailabilityChoices { get; } = [new("listed","A listino · da confermare"), new("incoming","In arrivo"), new("unavailable","Non disponibile")];
    [ObservableProperty] string search = "";[ObservableProperty] SupplierImportInfo? selectedImport;
    [ObservableProperty] string state = "Carica il catalogo. La disponibilità dei fornitori va confermata prima della vendita.";
    [ObservableProperty] string warnings = "";
    [ObservableProperty] string documentLabel = "Seleziona un listino e premi Apri revisione.";
    [ObservableProperty] bool editable; [ObservableProperty] bool acknowledgeDated;
    [ObservableProperty] decimal markupPercent; [ObservableProperty] decimal markupEuro; [ObservableProperty] decimal vatPercent = 22;
    public SupplierCatalogViewModel(AppServices app):base(app){}
    public bool CanManage=>Can(Permission.SupplierPriceListsManage)&&Can(Permission.SupplierPriceListsManage);
    public bool CanSell=>Can(Permission.SalesCreate);
    [ObservableProperty] string mailAddress = "listini@mailbox.example";
    [ObservableProperty] string mailFolder = "ELRAVIA Listini";
    [ObservableProperty] bool mailEnabled;
    [ObservableProperty] bool clearCredential;
    [ObservableProperty] bool mailLoaded;
    [ObservableProperty] string mailState = "Casella non ancora caricata.";
    /// <summary>
    /// Mailbox access requires both the admin flag and the manage permission.
    /// </summary>
    public bool CanMail=>Session.IsAdmin&&Can(Permission.SupplierPriceListsManage);
    partial void OnSearchChanged(string value)=>Filter();
    /// <summary>
    /// Joins description, brand and supplier with spaces and matches case-insensitively, so "acme"
    /// finds brand "ACME"; an empty search matches every offer.
    /// </summary>
    void Filter() => Replace(Catalog,all.Where(x=>(x.Description+" "+x.Brand+" "+x.Supplier).Contains(Search,StringComparison.OrdinalIgnoreCase)).Select(x=>new SupplierSellingRow(x)));
    async Task RefreshCore(){
        // Without the sales permission the offers are not fetched and `all` keeps its previous
        // contents; the imports list is likewise fetched only with the manage permission.
        if(CanSell){all=await Api.GetAsync<List<SupplierSellingOffer>>(Root);Filter();}
        if(CanManage) Replace(Imports,await Api.GetAsync<List<SupplierImportInfo>>(Root+"/imports"));
    }
    [RelayCommand] Task Load()=>RunAsync(async()=>{await RefreshCore();State="Catalogo aggiornato. I costi di acquisto sono accessibili solo nella revisione autorizzata.";});
    void Show(SupplierImportDetail d){detail=d;DocumentLabel=$"{d.Document.Supplier} · {d.Document.SourceDate??"data assente"} · {d.Document.FileName} · {d.Document.Status} · v{d.Document.Revision}";
        Replace(Rows,d.Items.Select(x=>new SupplierEditRow(x)));
        // Warnings arrive as a JSON string array and are shown one per line, or empty if it
        // deserializes to null. A published document becomes read-only, and the dated
        // acknowledgement is reset on every display.
        Warnings=string.Join("\n",JsonSerializer.Deserialize<string[]>(d.Document.WarningsJson)??[]);Editable=d.Document.Status is not "pubblicato";AcknowledgeDated=false;}
    [RelayCommand] Task Open()=>RunAsync(async()=>{if(SelectedImport is not null)Show(await Api.GetAsync<SupplierImportDetail>($"{Root}/imports/{SelectedImport.Id}"));});
    [RelayCommand] Task Import()=>RunAsync(async()=>{OpenFileDialog d=new(){Filter="Listino PDF|*.pdf",Title="Importa listino fornitore"};if(d.ShowDialog()!=true)return;
        // The 10 MB limit (10,485,760 bytes) is checked before the file is read into memory.
        FileInfo f=new(d.FileName);if(f.Length>10*1024*1024)throw new InvalidOperationException("Massimo 10 MB per PDF.");
        // The whole file travels Base64-encoded with only its short name; the created import is
        // shown immediately.
        SupplierImportDetail created=await Api.PostAsync<SupplierImportDetail>(Root+"/upload",new SupplierUploadRequest(f.Name,Convert.ToBase64String(await File.ReadAllBytesAsync(f.FullName))));Show(created);await RefreshCore();State="PDF acquisito. Verifica righe, IVA e prezzi prima di attivarlo.";});
    /// <summary>
    /// Read-only or absent imports are silently skipped.
    /// </summary>
    [RelayCommand] Task Save()=>RunAsync(async()=>{if(detail is null||!Editable)return;
        // Rows are sent in display order; showing the reply rebuilds every row object from the
        // server's version.
        SupplierImportDetail saved=await Api.PostAsync<SupplierImportDetail>($"{Root}/imports/{detail.Document.Id}/review",new SupplierReviewRequest(detail.Document.Revision,Rows.Select(x=>x.Value()).ToArray()));Show(saved);await RefreshCore();State="Revisione salvata, listino non ancora attivato.";});
    [RelayCommand] async Task Activate(){if(detail is null)return;if(!Dialogs.Confirm("Attivare la revisione salvata per gli operatori? Sostituirà il precedente listino dello stesso fornitore. I documenti datati restano esclusi dal sito.","Attiva listino"))return;
        // AcknowledgeDated from the checkbox is passed with the publish request.
        await RunAsync(async()=>{Show(await Api.PostAsync<SupplierImportDetail>($"{Root}/imports/{detail.Document.Id}/publish",new SupplierPublishRequest(detail.Document.Revision,true,AcknowledgeDated)));await RefreshCore();State="Listino attivato nel gestionale. Premi Sincronizza sito per aggiornare la vetrina.";});}
    [RelayCommand] async Task Withdraw(){if(detail is null)return;if(!Dialogs.Confirm("Ritirare il listino dal catalogo operatori? Dopo il ritiro sincronizza il sito per rimuoverlo anche dalla vetrina.","Ritira listino"))return;
        // The withdraw reply is ignored; the import is fetched again so the label, rows and
        // Editable reflect the server state.
        await RunAsync(async()=>{await Api.PostAsync($"{Root}/imports/{detail.Document.Id}/withdraw",new SupplierPublishRequest(detail.Document.Revision,true,false));SupplierImportDetail refreshed=await Api.GetAsync<SupplierImportDetail>($"{Root}/imports/{detail.Document.Id}");Show(refreshed);await RefreshCore();});}
    /// <summary>
    /// Nothing is downloaded unless the user picked a destination.
    /// </summary>
    [RelayCommand] Task Original()=>RunAsync(async()=>{if(detail is null)return;SaveFileDialog d=new(){FileName=detail.Document.FileName,Filter="PDF|*.pdf"};if(d.ShowDialog()==true){byte[] b=await Api.DownloadAsync($"{Root}/imports/{detail.Document.Id}/original");await File.WriteAllBytesAsync(d.FileName,b);}});
    /// <summary>
    /// Markup must be 0–1000 %, the fixed amount 0–10000 and VAT 0–100 %; any value outside these
    /// ranges stops the calculation with no row changed.
    /// </summary>
    [RelayCommand] void Calculate(){if(!Editable)return;if(MarkupPercent<0||MarkupPercent>1000||MarkupEuro<0||MarkupEuro>10000||VatPercent<0||VatPercent>100){Notifier.Warning("Controllare ricarico e aliquota.");return;}
        if(!Dialogs.Confirm("Ricalcolare i prezzi di vendita delle righe incluse con costo e IVA noti?\nFormula: (costo netto × (1 + ricarico %) + importo) × (1 + IVA %).\nLa verifica delle righe resta manuale.","Calcola prezzi"))return;
        // Gross costs are first stripped of VAT, while "net" and "unknown" bases use the cost as
        // is. Example: cost 122 gross, VAT 22 gives net 100, and markup 30 % plus 5 gives (130 +
        // 5) × 1.22 = 164.70. Each recalculated row loses its reviewed mark.
        foreach(SupplierEditRow r in Rows.Where(x=>x.Included&&x.CostEuro.HasValue)){decimal net=r.CostEuro!.Value/(r.VatBasis=="gross"?1+VatPercent/100:1);r.PriceEuro=Math.Round((net*(1+MarkupPercent/100)+MarkupEuro)*(1+VatPercent/100),2,MidpointRounding.AwayFromZero);r.Reviewed=false;}
        State="Prezzi calcolati in bozza: verifica le righe e salva.";}
    /// <summary>
    /// The server's own message becomes the status text.
    /// </summary>
    [RelayCommand] Task Pull()=>RunAsync(async()=>{SupplierOperation result=await Api.PostAsync<SupplierOperation>($"{Root}/site/pull",new object());await RefreshCore();State=result.Message;});
    [RelayCommand] async Task SyncSite(){if(!Dialogs.Confirm("Aggiornare la vetrina del sito con tutti i listini attivi e recenti? I listini oltre 3 giorni e le righe non disponibili saranno esclusi. Le quantità delle sedi restano invariate.","Sincronizza catalogo"))return;
        await RunAsync(async()=>{SupplierOperation result=await Api.PostAsync<SupplierOperation>($"{Root}/site/publish",new object());await RefreshCore();State=result.Message;});}
    /// <summary>
    /// Tuple assignment copies the settings into the bound fields, marks them loaded and unticks
    /// credential clearing. The status text reads credential state · last result · last check time,
    /// and the time is omitted when absent.
    /// </summary>
    void SetMail(SupplierMailSettings m)=>(mail,MailAddress,MailFolder,MailEnabled,MailLoaded,ClearCredential,MailState)=(m,m.Address,m.Folder,m.Enabled,true,false,(m.HasCredential?"Credenziale salvata":"Credenziale non configurata")+" · "+(m.LastResult??"Nessun controllo effettuato")+(m.LastCheck is null?"":" · "+m.LastCheck));
    [RelayCommand] Task LoadMail()=>RunAsync(async()=>SetMail(await Api.GetAsync<SupplierMailSettings>($"{Root}/mail")));
    /// <summary>
    /// A blank or whitespace password is sent as null.
    /// </summary>
    public Task SaveMailAsync(string password)=>RunAsync(async()=>{if(mail is null)return;SupplierMailSettings saved=await Api.PostAsync<SupplierMailSettings>($"{Root}/mail",new SupplierMailSettingsRequest(MailAddress,MailFolder,MailEnabled,string.IsNullOrWhiteSpace(password)?null:password,ClearCredential,mail.Revision));SetMail(saved);State="Configurazione email salvata. Esegui un controllo per verificare il collegamento.";});
    /// <summary>
    /// After the check, settings are reloaded to show the new result, and the lists are refreshed.
    /// </summary>
    [RelayCommand] Task CheckMail()=>RunAsync(async()=>{SupplierMailCheckResult check=await Api.PostAsync<SupplierMailCheckResult>($"{Root}/mail/check",new object());State=check.Message;SetMail(await Api.GetAsync<SupplierMailSettings>($"{Root}/mail"));await RefreshCore();});
}
