using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using VelriNor.Server.Application.Chat;

namespace VelriNor.Server.Infrastructure.Chat;

/// <summary>
/// In-process (single-node) notifier. Each stream subscription gets its own bounded channel; events are
/// copied to every subscription belonging to the posting tenant.
/// </summary>
public sealed class InMemoryChatNotifier : IChatNotifier
{
    private const int MaxBufferedPerSubscriber = 500; // drop-oldest beyond this (slow stream consumer)

    private readonly ConcurrentDictionary<Guid, (Guid TenantId, Channel<ChatEventDto> Channel)> _subscribers = new();

    public void Publish(ChatEventDto chatEvent)
    {
        foreach (var (tenantId, channel) in _subscribers.Values)
        {
            if (tenantId != chatEvent.TenantId) continue;
            // TryWrite on a DropOldest channel never rejects. A full buffer evicts that
            // subscriber's oldest event, so a slow reader never blocks the publisher.
            channel.Writer.TryWrite(chatEvent);
        }
    }

    public async IAsyncEnumerable<ChatEventDto> Subscribe(Guid tenantId, [EnumeratorCancellation] CancellationToken ct)
    {
        var id = Guid.NewGuid();
        var channel = Channel.CreateBounded<ChatEventDto>(new BoundedChannelOptions(MaxBufferedPerSubscriber)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
        // The iterator body runs only when enumeration starts, so events published before the
        // first read are not delivered to this subscriber.
        _subscribers[id] = (tenantId, channel);
        try
        {
            await foreach (var evt in channel.Reader.ReadAllAsync(ct))
            {
                yield return evt;
            }
        }
        finally
        {
            // Runs when the consumer stops enumerating or ct is cancelled, so Publish stops
            // writing to this channel.
            _subscribers.TryRemove(id, out _);
        }
    }
}
