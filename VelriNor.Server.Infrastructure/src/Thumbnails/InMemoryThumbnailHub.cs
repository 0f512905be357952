using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using VelriNor.Server.Application.Thumbnails;

namespace VelriNor.Server.Infrastructure.Thumbnails;

/// <summary>Single-node hub. <see cref="ConcurrentDictionary{TKey,TValue}"/> +
/// per-subscriber bounded channels with <see cref="BoundedChannelFullMode.DropOldest"/>
/// gives "latest frame only" semantics for slow readers without blocking
/// the publisher (a hung admin viewer can't backpressure the agent).</summary>
public class InMemoryThumbnailHub : IThumbnailHub
{
    private readonly ConcurrentDictionary<string, ThumbnailFrameDto> _latestByComputer = new();
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Channel<ThumbnailFrameDto>>> _subscribersByComputer = new();

    public void Publish(string computerId, ThumbnailFrameDto frame)
    {
        // Always update the "latest" cache first — a subscriber that
        // connects after a publish still gets the most recent PNG.
        _latestByComputer[computerId] = frame;

        // A computer nobody has subscribed to only updates the cache.
        if (!_subscribersByComputer.TryGetValue(computerId, out var subs))
            return;

        // With capacity 1 and DropOldest, this never blocks; an unread frame is replaced by the
        // new one.
        foreach (var channel in subs.Values)
            channel.Writer.TryWrite(frame);
    }

    public async IAsyncEnumerable<ThumbnailFrameDto> Subscribe(string computerId, [EnumeratorCancellation] CancellationToken ct)
    {
        var subs = _subscribersByComputer.GetOrAdd(computerId, _ => new ConcurrentDictionary<Guid, Channel<ThumbnailFrameDto>>());
        var id = Guid.NewGuid();
        var channel = Channel.CreateBounded<ThumbnailFrameDto>(new BoundedChannelOptions(capacity: 1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });
        // Registering before the replay means a frame published in between lands in the channel
        // rather than being lost, though the same frame may then arrive twice.
        subs[id] = channel;

        try
        {
            // Replay the latest frame first so a viewer attaching to an
            // already-streaming agent gets an instant first paint.
            if (_latestByComputer.TryGetValue(computerId, out var first))
                yield return first;

            // Nothing completes the channel, so this loop ends only through cancellation or the
            // consumer stopping.
            await foreach (var frame in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                yield return frame;
        }
        finally
        {
            // Runs on cancellation or early disposal; the per-computer dictionary itself stays.
            subs.TryRemove(id, out _);
        }
    }
}
