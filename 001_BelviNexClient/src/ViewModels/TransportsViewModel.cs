/*
 * Screen state for moving a repair or an item from the current site to another. On navigation it
 * loads every site except SiteCode as a destination, then the transport list. Find fills the
 * candidates for a kind and code. Start posts a departure with an idempotency key tied to the
 * exact inputs. Receive posts receipt of the selected row. Change events for transports or repairs
 * reload the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.ViewModels;

public sealed partial class TransportsViewModel : ViewModelBase, INavigationAware, IChangeAware
{
    public ObservableCollection<TransportDto> Rows { get; } = [];
    public ObservableCollection<SiteDto> Sites { get; } = [];
    public ObservableCollection<Candidate> Candidates { get; } = [];
    public IReadOnlyList<Choice> Kinds { get; } = [new("riparazione", "Riparazione"), new("articolo", "Articolo / IMEI")];
    [ObservableProperty] private Choice _kind = new("riparazione", "Riparazione");
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private Candidate? _item;
    [ObservableProperty] private SiteDto? _destination;
    [ObservableProperty] private string _quantity = "1";
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private TransportDto? _selected;
    /// <summary>
    /// The key is reused while the fingerprint of the inputs stays the same, and both are cleared
    /// after a successful post.
    /// </summary>
    string? _requestKey;
    string? _requestFingerprint;
    public TransportsViewModel(AppServices app) : base(app) { }

    public void OnNavigatedTo() => RunAsync(async () =>
    {
        // The current site is left out because a transport always starts from SiteCode.
        Replace(Sites, (await Api.GetAsync<List<SiteDto>>($"api/v1/sites")).Where(x => x.Code != SiteCode));
        await Load();
    });

    public void OnChange(ChangeEventDto change)
    {
        if (change.Entity is "transport" or "repair")
        {
            // The task returned by Reload is not awaited here.
            Reload();
        }
    }

    async Task Load() => Replace(Rows, await Api.GetAsync<List<TransportDto>>("api/v1/transports"));

    [RelayCommand]
    Task Reload() => RunAsync(Load);

    [RelayCommand]
    Task Find() => RunAsync(async () =>
    {
        // The code is trimmed and URL-escaped, while the kind code is inserted as it is.
        Replace(Candidates, await Api.GetAsync<List<Candidate>>($"api/v1/transports/lookup?kind={Kind.Code}&code={Uri.EscapeDataString(Code.Trim())}"));
        // Auto-selection happens only on exactly one match. Zero or several matches leave Item
        // null, so the user must pick one.
        Item = Candidates.Count == 1 ? Candidates[0] : null;
    });

    [RelayCommand]
    private async Task Start()
    {
        if (Item is null || Destination is null)
        {
            Notifier.Warning("Seleziona dispositivo/articolo e destinazione.");
            return;
        }

        // The parse uses the current culture. Text that does not parse, zero and negative values
        // are all rejected.
        if (!double.TryParse(Quantity, out var q) || q <= 0)
        {
            Notifier.Warning("Quantità non valida.");
            return;
        }

        // The fingerprint covers every value that is sent, so any edit produces a new key. A retry
        // after a failure with unchanged inputs sends the same key.
        var fp = $"{Kind.Code}|{Item.Id}|{Item.SerialUnitId}|{Destination.Code}|{q}|{Note}";
        if (_requestFingerprint != fp)
        {
            _requestFingerprint = fp;
            _requestKey = NewIdempotencyKey();
        }

        await RunAsync(async () =>
        {
            await Api.PostAsync<TransportDto>("api/v1/transports", new TransportCreateRequest(Kind.Code, Item.Id, SiteCode, Destination.Code, q, _requestKey, Item.SerialUnitId, Clean(Note)));
            // Clearing here means an identical later submit gets a fresh key and counts as a new
            // transport.
            _requestKey = null;
            _requestFingerprint = null;
            await Load();
        }, "Partenza registrata: in transito fino alla ricezione.");
    }
    [RelayCommand]
    private async Task Receive()
    {
        if (Selected is null)
        {
            return;
        }

        // Selected is captured before the await, so a later change of selection cannot alter which
        // transport gets posted.
        var item = Selected;
        await RunAsync(async () =>
        {
            // The receipt key is built from the transport id, so repeated receives of one
            // transport share a key. The row's Version travels with it.
            await Api.PostAsync<TransportDto>($"api/v1/transports/{item.Id}/receive", new TransportReceiveRequest("receipt:" + item.Id, item.Version));
            await Load();
        }, "Ricezione registrata.");
    }

    public sealed record Candidate(long Id, string Description, long? SerialUnitId);
}
