using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using VelriNor.Server.Application.Computers;

namespace VelriNor.Server.Infrastructure.Computers;

/// <summary>
/// Serves both as the publisher and as the streaming source. Each subscriber owns its
/// own Channel so they don't share backpressure with one another.
/// </summary>
public class ComputerEventBroadcaster : IComputerEventPublisher, IComputerEventStream
{
    private readonly ConcurrentDictionary<Guid, Channel<ComputerSummaryDto>> _subscribers = new();

    public void Publish(ComputerSummaryDto summary)
    {
        // Enumerating a ConcurrentDictionary is allowed while subscribers are added or removed,
        // but a subscriber added during this loop may miss this summary.
        foreach (var channel in _subscribers.Values)
        {
            // The channel is unbounded: if the consumer is slow, its queue just keeps growing.
            // Acceptable for a status feed.
            channel.Writer.TryWrite(summary);
        }
    }

    public async IAsyncEnumerable<ComputerSummaryDto> Subscribe([EnumeratorCancellation] CancellationToken ct)
    {
        var id = Guid.NewGuid();
        var channel = Channel.CreateUnbounded<ComputerSummaryDto>();
        // Each subscription gets its own key and channel and is registered before reading starts,
        // so it receives everything published after this point.
        _subscribers[id] = channel;

        try
        {
            await foreach (var item in channel.Reader.ReadAllAsync(ct))
                yield return item;
        }
        finally
        {
            // This runs when the consumer stops, cancels or disposes the enumerator, so Publish
            // stops writing to this channel.
            _subscribers.TryRemove(id, out _);
        }
    }
}
