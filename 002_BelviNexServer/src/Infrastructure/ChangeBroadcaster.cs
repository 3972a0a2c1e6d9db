/*
 * Fans each published change out to every subscriber as a ChangeEventDto. Each subscriber owns a
 * bounded channel keyed by a Guid. Subscribe registers the channel and returns its reader, while
 * Unsubscribe removes the channel and completes it. All access to the dictionary goes through one
 * lock.
 */
using System.Threading.Channels;
using BelviNex.Core.Contracts;
using BelviNex.Core.Domain;
using BelviNex.Data.Infrastructure;

namespace BelviNex.Server.Infrastructure;

/// <summary>Propaga le modifiche ai client sottoscritti.</summary>
public sealed class ChangeBroadcaster : IChangeNotifier
{
    private readonly Lock _lock = new();
    private readonly Dictionary<Guid, Channel<ChangeEventDto>> _subscribers = [];

    public int SubscriberCount
    {
        get { lock (_lock) return _subscribers.Count; }
    }

    public void Publish(ChangeEvent change)
    {
        var dto = new ChangeEventDto(change.Seq, change.At, change.Entity, change.EntityId, change.Action, change.SiteCode);
        lock (_lock)
        {
            foreach (var channel in _subscribers.Values)
            {
                // Un sottoscrittore lento perde gli eventi più vecchi.
                channel.Writer.TryWrite(dto);
            }
        }
    }

    public (Guid Id, ChannelReader<ChangeEventDto> Reader) Subscribe()
    {
        // With 500 slots and DropOldest, a write to a full channel discards the oldest unread
        // event, so Publish does not wait on slow readers; SingleReader means each reader must
        // have a single consumer.
        var channel = Channel.CreateBounded<ChangeEventDto>(
            new BoundedChannelOptions(500) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        var id = Guid.NewGuid();
        lock (_lock)
        {
            _subscribers[id] = channel;
        }
        return (id, channel.Reader);
    }

    public void Unsubscribe(Guid id)
    {
        lock (_lock)
        {
            if (_subscribers.Remove(id, out var channel))
            {
                channel.Writer.TryComplete();
            }
        }
    }
}
