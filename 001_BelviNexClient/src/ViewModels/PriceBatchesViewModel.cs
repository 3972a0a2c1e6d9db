/*
 * Manages price-increase batches: on navigation it loads categories and the batch list, then
 * builds a preview request from the filter fields, posts it, and reopens the saved preview so a
 * draft can be applied, cancelled, exported or printed. Selecting a row opens that batch through
 * OnSelectedChanged, unless _replacing is set while code assigns Selected itself. OpenAsync uses
 * _sequence so only the most recent open fills Lines and Batch. Applying and printing a batch both
 * require every line of the batch to be loaded.
 */
using System.Collections.ObjectModel;
using System.Windows.Documents;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Core.Logic;

namespace BelviNex.Client.ViewModels;

/// <summary>
/// Maggiorazioni di listino: anteprima non vincolante e conferma visibile del
/// risultato prima dell'applicazione. Le vendite gia registrate conservano i
/// propri importi.
/// </summary>
public sealed partial class PriceBatchesViewModel : ViewModelBase, INavigationAware
{
    [ObservableProperty] private string _query = "";
    [ObservableProperty] private Choice _kind;
    [ObservableProperty] private CategoryDto? _category;
    [ObservableProperty] private Choice _basis;
    [ObservableProperty] private string _increase = "";
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private PriceBatchRow? _selected;
    [ObservableProperty] private PriceBatchDto? _batch;
    /// <summary>
    /// Survives a failed post, so resending unchanged parameters reuses the same idempotency key;
    /// it is cleared only after a successful post.
    /// </summary>
    private PriceBatchPreviewRequest? _pendingPreview;
    /// <summary>
    /// Each OpenAsync takes the next number, and a call whose number is no longer current drops its
    /// results.
    /// </summary>
    private int _sequence;
    /// <summary>
    /// While true, assigning Selected does not start OpenAsync, so Reload and Preview can restore
    /// the selection without opening the batch twice.
    /// </summary>
    private bool _replacing;

    public ObservableCollection<PriceBatchRow> Batches { get; } = [];

    public ObservableCollection<PriceBatchLineDto> Lines { get; } = [];

    public ObservableCollection<CategoryDto> Categories { get; } = [];

    public IReadOnlyList<Choice> Kinds { get; }

    public IReadOnlyList<Choice> Bases { get; } =
    [
        new("gross", "Aumento sul prezzo ivato"),
        new("net", "Aumento sull'imponibile, poi IVA"),
    ];

    /// <summary>
    /// Null Batch gives false. For a draft with Products 120, it is true only once all 120 lines
    /// are in Lines; 100 loaded lines give false.
    /// </summary>
    public bool CanApply => Batch?.State == "draft" && Lines.Count == Batch.Products;

    public string Summary => Batch is { } b
        ? $"Lotto {b.Id} · {PriceBatchRow.Label(b.State)} · {b.Products} articoli · +{Money.Format(b.IncreaseCents)} {(b.Basis == "gross" ? "sul prezzo ivato" : "sull'imponibile")}. Creato {Iso.ToLocalDisplay(b.CreatedAt, true)}. {b.Note}"
        : "Nessuna anteprima selezionata.";

    public PriceBatchesViewModel(AppServices app) : base(app)
    {
        Choice[] all =
        [
            new("", "Tutti i tipi"),
            .. Choice.From(ProductKinds.All),
        ];
        Kinds = all;
        Kind = new("vendita", "Vendita");
        Basis = Bases[0];
    }

    partial void OnSelectedChanged(PriceBatchRow? value)
    {
        // Not awaited; errors are left to RunAsync inside OpenAsync.
        if (!_replacing && value is not null) _ = OpenAsync(value.Item.Id);
    }

    partial void OnBatchChanged(PriceBatchDto? value)
    {
        // Both values are computed from Batch, so bindings must be told it changed. CanApply also
        // reads Lines, which OpenAsync fills before setting Batch.
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(CanApply));
    }

    public void OnNavigatedTo() => RunAsync(async () =>
    {
        var categories = await Api.GetAsync<List<CategoryDto>>("api/v1/categories");
        Replace(Categories, ProductDraft.Flatten(categories));
        // Swaps the current choice for the matching instance from the list; First throws if the
        // code is no longer in the list.
        Kind = Kinds.First(x => x.Code == Kind.Code);
        Basis = Bases.First(x => x.Code == Basis.Code);
        await Reload();
    });

    [RelayCommand]
    private void AllCategories() => Category = null;

    [RelayCommand]
    private Task Reload() => RunAsync(async () =>
    {
        // The id is captured before the rows are rebuilt; if that batch is missing after
        // reloading, Selected becomes null.
        var selected = Selected?.Item.Id;
        var page = await Api.GetAllPagesAsync<PriceBatchDto>("api/v1/pricing/batches?pageSize=100");
        _replacing = true;
        try
        {
            Replace(Batches, page.Items.Select(x => new PriceBatchRow(x)));
            Selected = Batches.FirstOrDefault(x => x.Item.Id == selected);
        }
        finally { _replacing = false; }
    });

    public Task OpenAsync(long id) => RunAsync(async () =>
    {
        var sequence = ++_sequence;
        // Clearing before the awaits keeps the previous batch's lines from being shown, applied or
        // printed while the new one loads.
        Batch = null;
        Lines.Clear();
        var header = await Api.GetAsync<PriceBatchDto>($"api/v1/pricing/batches/{id}");
        var page = await Api.GetAllPagesAsync<PriceBatchLineDto>($"api/v1/pricing/batches/{id}/lines?pageSize=100");
        // A later OpenAsync has started, so these results belong to a batch that is no longer
        // wanted.
        if (sequence != _sequence) return;
        Replace(Lines, page.Items);
        // Set after Lines so the CanApply notification sees the complete set of lines.
        Batch = header;
    });

    [RelayCommand]
    private Task Preview() => RunAsync(async () =>
    {
        // Zero and negative amounts are rejected along with text that does not parse as euros.
        if (!Money.TryParseCents(Increase, out var increase) || increase <= 0)
            throw new ApiException("Indicare una maggiorazione positiva in euro.");
        var request = new PriceBatchPreviewRequest(
            Clean(Query),
            Clean(Kind.Code),
            Category?.Id,
            Basis.Code,
            increase,
            Note.Trim(),
            "");
        // The comparison ignores RequestId. The first preview gets a new key; if the post fails
        // and the user retries with the same fields, the stored request matches and keeps its key,
        // while any edited field produces a new key.
        if (_pendingPreview is null || _pendingPreview with { RequestId = "" } != request)
            _pendingPreview = request with { RequestId = NewIdempotencyKey() };
        var saved = await Api.PostAsync<PriceBatchDto>(
            "api/v1/pricing/batches/preview", _pendingPreview);
        _pendingPreview = null;
        await Reload();
        _replacing = true;
        // First throws if the saved batch is absent from the reloaded list.
        try { Selected = Batches.First(x => x.Item.Id == saved.Id); }
        finally { _replacing = false; }
        await OpenAsync(saved.Id);
    }, "Anteprima conservata. Nessun prezzo ancora modificato.", notify: false);

    [RelayCommand]
    private Task Apply() => RunAsync(async () =>
    {
        // Also returns when the batch is not a draft or its lines are still loading.
        if (!CanApply || Batch is not { } b) return;
        if (!Dialogs.Confirm(Summary + "\n\nApplicare questi prezzi al catalogo condiviso di tutte le sedi? Una nuova maggiorazione futura partirà dai prezzi aggiornati. Le vendite già registrate conservano i propri importi.", "Conferma maggiorazione")) return;
        // The request carries the Version read when the batch was opened, and the returned batch
        // replaces the current one.
        Batch = await Api.PostAsync<PriceBatchDto>($"api/v1/pricing/batches/{b.Id}/apply", new PriceBatchActionRequest(b.Version));
        await Reload();
    }, notify: false);

    [RelayCommand]
    private Task Cancel() => RunAsync(async () =>
    {
        // Only drafts can be archived; any other state returns without a prompt.
        if (Batch is not { State: "draft" } b) return;
        if (!Dialogs.Confirm("Archiviare questa anteprima senza applicarla?", "Annulla anteprima")) return;
        Batch = await Api.PostAsync<PriceBatchDto>($"api/v1/pricing/batches/{b.Id}/cancel", new PriceBatchActionRequest(b.Version));
        await Reload();
    }, notify: false);

    [RelayCommand]
    private Task Export(string format) => RunAsync(async () =>
    {
        if (Batch is not { } batch) return;
        var path = Dialogs.SaveFile(
            format == "xlsx" ? "Excel|*.xlsx" : "CSV|*.csv",
            $"elravia-lotto-{batch.Id}.{format}");
        if (path is null) return;
        var bytes = await Api.DownloadAsync(
            $"api/v1/pricing/batches/{batch.Id}/export?format={format}");
        await File.WriteAllBytesAsync(path, bytes);
    }, notify: false);

    public FlowDocument BuildBatchDocument()
    {
        // For a draft, this refuses a partial list, so a printed batch always shows all its
        // products.
        if (Batch is not { } b || Lines.Count != b.Products)
            throw new InvalidOperationException("Caricare tutte le righe del lotto.");
        // Applied batches get the plain title; every other state is marked as an unapplied draft.
        string title = b.State == "applied"
            ? $"BELVINEX · Listino lotto {b.Id}"
            : $"BOZZA NON APPLICATA · Lotto {b.Id}";
        return Document(title,
            $"{Summary}\nVersione applicata: {Iso.ToLocalDisplay(b.AppliedAt, true)}. " +
            "Contenuto storico del lotto, non aggiornato dalle successive modifiche del catalogo.",
            Lines.Select(x => (x.Code, x.Description, x.NewGrossCents)));
    }

    [RelayCommand]
    private void PrintBatch()
    {
        if (Batch is null) return;
        Print(BuildBatchDocument());
    }

    [RelayCommand]
    private Task PrintCurrent() => RunAsync(async () =>
    {
        string url = "api/v1/products?active=true&pageSize=100";
        var q = Clean(Query);
        // Each filter is added only when Clean returns a value, and the values are URL-escaped.
        if (q is not null) url += "&q=" + Uri.EscapeDataString(q);
        var kind = Clean(Kind.Code);
        if (kind is not null) url += "&kind=" + Uri.EscapeDataString(kind);
        if (Category is { } c) url += "&categoryId=" + c.Id;
        var page = await Api.GetAllPagesAsync<ProductDto>(url);
        if (page.Items.Count == 0)
            throw new ApiException("Nessun prodotto nei filtri scelti.");
        // One unpriced product or one product with no VAT code blocks the whole printout.
        if (page.Items.Any(x => x.PriceCents <= 0 || x.VatCode is null))
            throw new ApiException("Il listino contiene articoli senza prezzo positivo o IVA verificata: correggerli prima della stampa.");
        string title = "BELVINEX · Listino prezzi";
        var doc = Document(title,
            $"Catalogo corrente · {DateTime.Now:dd/MM/yyyy HH:mm} · {page.Items.Count} articoli · {Kind.Label} · {Category?.Name ?? "Tutte le categorie"} · ricerca: {Query}",
            page.Items.Select(x => (x.Code, x.Description, x.PriceCents)));
        Print(doc);
    }, notify: false);

    private static FlowDocument Document(string title, string note,
        IEnumerable<(string Code, string Description, long PriceCents)> rows)
    {
        var doc = new FlowDocument
        {
            PagePadding = new System.Windows.Thickness(35),
            ColumnWidth = 10000,
            FontSize = 11,
        };
        doc.Blocks.Add(new Paragraph(new Run(title))
            { FontSize = 20, FontWeight = System.Windows.FontWeights.Bold });
        doc.Blocks.Add(new Paragraph(new Run(note)));
        doc.Blocks.Add(new Paragraph(new Run("Prezzi di vendita in euro, IVA ove prevista.")));
        foreach (var row in rows)
        {
            doc.Blocks.Add(new Paragraph(
                new Run($"{row.Code} · {row.Description} · {Money.Format(row.PriceCents)}")));
        }
        return doc;
    }

    private static void Print(FlowDocument doc)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        // ShowDialog returns a nullable bool; printing happens only when the user confirms.
        if (dialog.ShowDialog() == true)
            dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Listino BELVINEX");
    }
}
