/*
 * Drives an internal chat screen with observable lists of channels, the selected channel's
 * messages and the other active operators, refreshed on navigation and on "chat" change events.
 * Switching channel bumps a generation counter and clears the messages. LoadMessagesAsync then
 * fetches the messages after the highest id seen and drops its result if the channel changed
 * during the request. Messages stay sorted by id without duplicates, whether they arrive by
 * polling, sending or attaching. A send reuses its idempotency key while the body and channel are
 * unchanged, so retrying a failed send sends the same key.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelviNex.Client.Infrastructure;
using BelviNex.Core.Contracts;

namespace BelviNex.Client.ViewModels;

/// <summary>Messaggistica interna: canali di gruppo e chat dirette.</summary>
public sealed partial class ChatViewModel : ViewModelBase, INavigationAware, IChangeAware
{
    public ObservableCollection<ChatChannelDto> Channels { get; } = new();
    public ObservableCollection<ChatMessageDto> Messages { get; } = new();
    public ObservableCollection<OperatorDto> Operators { get; } = new();

    [ObservableProperty]
    private ChatChannelDto? _channel;
    [ObservableProperty]
    private string _draft = "";
    [ObservableProperty]
    private OperatorDto? _directTarget;
    /// <summary>
    /// Incremented on every real channel switch; a load captures it before awaiting and discards
    /// its page if it no longer matches.
    /// </summary>
    private long _channelGeneration;
    /// <summary>
    /// Highest message id fetched for the current channel, sent as the "after" cursor; reset to 0
    /// on a switch so the next load starts from the beginning.
    /// </summary>
    private long _loadedThrough;
    /// <summary>
    /// Key, body and channel of the last send that has not succeeded, kept together so that
    /// retrying the same text in the same channel reuses the key.
    /// </summary>
    private string? _pendingMessageKey;
    private string? _pendingMessageBody;
    private long? _pendingMessageChannel;

    public ChatViewModel(AppServices app) : base(app) { }

    /// <summary>Identificativo dell'operatore collegato.</summary>
    public long MyId => Session.Operator?.Id ?? 0;

    /// <summary>Segnala che sono arrivati messaggi alla vista.</summary>
    public event EventHandler? MessagesArrived;

    public void OnNavigatedTo()
    {
        OnPropertyChanged(nameof(MyId));
        _ = LoadChannelsAsync();
        // Operators are fetched only while the list is empty, so returning to the view does not
        // refetch them.
        if (Operators.Count == 0) _ = LoadOperatorsAsync();
    }

    public void OnChange(ChangeEventDto change)
    {
        if (change.Entity != "chat") return;
        _ = LoadChannelsAsync();
        // Reloads on a change aimed at the selected channel's id or on any "message" action; the
        // load filters by channel anyway.
        if (Channel is not null && (change.EntityId == Channel.Id.ToString() || change.Action == "message"))
            _ = LoadMessagesAsync();
    }

    private async Task LoadOperatorsAsync()
    {
        try
        {
            var list = await Api.GetAsync<List<OperatorDto>>("api/v1/operators");
            // Excludes inactive operators and the logged-in operator; an API error leaves the list
            // unchanged.
            Replace(Operators, list.Where(o => o.Active && o.Id != MyId));
        }
        catch (ApiException) { }
    }

    private async Task LoadChannelsAsync()
    {
        await RunAsync(async () =>
        {
            var list = await Api.GetAsync<List<ChatChannelDto>>("api/v1/chat/channels");
            var previous = Channel?.Id;
            Replace(Channels, list);
            // Reselects by id because the refreshed list holds new instances; falls back to the
            // first channel, or null when there are none.
            Channel = Channels.FirstOrDefault(c => c.Id == previous) ?? Channels.FirstOrDefault();
        }, silent: true);
    }

    partial void OnChannelChanged(ChatChannelDto? oldValue, ChatChannelDto? newValue)
    {
        // A same-id assignment, as after a refresh, keeps the loaded messages and cursor.
        if (oldValue?.Id == newValue?.Id) return;
        _channelGeneration++;
        _loadedThrough = 0;
        Messages.Clear();
        if (newValue is not null) _ = LoadMessagesAsync();
    }

    private async Task LoadMessagesAsync()
    {
        if (Channel is null) return;
        var channel = Channel;
        var generation = _channelGeneration;
        await RunAsync(async () =>
        {
            var after = _loadedThrough;
            var page = await Api.GetAsync<List<ChatMessageDto>>($"api/v1/chat/channels/{channel.Id}/messages?after={after}&limit=200");
            // If the user switched channel while the request was running, the page is stale and
            // dropped.
            if (generation != _channelGeneration || Channel?.Id != channel.Id) return;
            foreach (var message in page.Where(m => m.ChannelId == channel.Id).OrderBy(m => m.Id))
            {
                if (!Messages.Any(m => m.Id == message.Id))
                {
                    // Linear scan keeps ascending id order: with ids 3 and 7 present, id 5 stops
                    // at index 1, giving 3, 5, 7.
                    var index = 0;
                    while (index < Messages.Count && Messages[index].Id < message.Id) index++;
                    Messages.Insert(index, message);
                }
            }
            if (page.Count > 0)
                _loadedThrough = Math.Max(_loadedThrough, page.Max(m => m.Id));
            if (Messages.Count > 0)
            {
                // Marks the channel read up to the highest loaded id, even when the page was
                // empty.
                await Api.PostAsync($"api/v1/chat/channels/{channel.Id}/read/{Messages[^1].Id}", null);
                MessagesArrived?.Invoke(this, EventArgs.Empty);
            }
        }, silent: true);
    }

    [RelayCommand]
    private async Task Send()
    {
        if (Channel is null || string.IsNullOrWhiteSpace(Draft)) return;
        var body = Draft.Trim();
        var channelId = Channel.Id;
        // A fresh key is made only when the text or channel differs from the pending send.
        if (_pendingMessageBody != body || _pendingMessageChannel != channelId)
        {
            _pendingMessageKey = NewIdempotencyKey();
            _pendingMessageBody = body;
            _pendingMessageChannel = channelId;
        }
        await RunAsync(async () =>
        {
            var message = await Api.PostAsync<ChatMessageDto>($"api/v1/chat/channels/{channelId}/messages",
                new ChatSendRequest(body, null, _pendingMessageKey));
            if (Channel?.Id == channelId && !Messages.Any(m => m.Id == message.Id))
                Messages.Add(message);
            // Clears the draft only if the user has not edited it during the request.
            if (Draft.Trim() == body)
                Draft = "";
            _pendingMessageKey = null;
            _pendingMessageBody = null;
            _pendingMessageChannel = null;
            MessagesArrived?.Invoke(this, EventArgs.Empty);
        });
    }

    [RelayCommand]
    private async Task Attach()
    {
        if (Channel is null) return;
        var channelId = Channel.Id;
        var file = Dialogs.OpenFile(
            "Immagini e documenti|*.jpg;*.jpeg;*.png;*.pdf;*.xlsx;*.docx|Tutti i file|*.*",
            "Allega file alla chat");
        if (file is null) return;
        await RunAsync(async () =>
        {
            await using var stream = File.OpenRead(file);
            var attachment = await Api.UploadAsync("chat", channelId, Path.GetFileName(file), stream);
            var message = await Api.PostAsync<ChatMessageDto>(
                $"api/v1/chat/channels/{channelId}/messages",
                new ChatSendRequest(string.IsNullOrWhiteSpace(Draft) ? null : Draft.Trim(), attachment.Id, "attachment:" + attachment.Id));
            Draft = "";
            if (Channel?.Id == channelId && !Messages.Any(m => m.Id == message.Id)) Messages.Add(message);
        }, "Allegato inviato.");
    }

    [RelayCommand]
    private async Task OpenAttachment(ChatMessageDto? message)
    {
        if (message?.AttachmentId is null) return;
        await RunAsync(async () =>
        {
            var data = await Api.DownloadAsync($"api/v1/attachments/{message.AttachmentId}");
            // Each attachment gets its own temp folder named by its id.
            var folder = Path.Combine(Path.GetTempPath(), "BelviNex", message.AttachmentId.Value.ToString());
            Directory.CreateDirectory(folder);
            var name = Path.GetFileName(message.AttachmentName ?? "");
            if (string.IsNullOrWhiteSpace(name) || name.Trim('.').Length == 0) name = "allegato";
            // Any name that still resolves outside the folder falls back to "allegato".
            var path = Path.GetFullPath(Path.Combine(folder, name));
            if (!string.Equals(Path.GetDirectoryName(path), Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
                path = Path.Combine(folder, "allegato");
            await File.WriteAllBytesAsync(path, data);
            // Opens the file with the shell's default application.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        });
    }

    [RelayCommand]
    private async Task StartDirect()
    {
        if (DirectTarget is null) return;
        await RunAsync(async () =>
        {
            var channel = await Api.PostAsync<ChatChannelDto>("api/v1/chat/direct", new ChatDirectRequest(DirectTarget.Id));
            await LoadChannelsAsync();
            // Prefers the instance from the refreshed list so the selection matches a list item;
            // otherwise uses the returned channel.
            Channel = Channels.FirstOrDefault(c => c.Id == channel.Id) ?? channel;
        });
    }
}
