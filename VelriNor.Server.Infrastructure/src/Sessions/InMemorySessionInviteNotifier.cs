using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using VelriNor.Server.Application.Sessions;

namespace VelriNor.Server.Infrastructure.Sessions;

/// <summary>
/// In-process invite notifier — implicitly single-node. Subscribers listen by computer id; a notification
/// goes to every subscriber of that computer. Each subscriber gets its own unbounded channel so a slow one
/// can never block the notifier.
/// </summary>
public class InMemorySessionInviteNotifier : ISessionInviteNotifier
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Channel<SessionInviteDto>>> _watchersByComputer = new();

    public void Notify(string computerId, string sessionToken, string sessionType)
    {
        // With no subscriber for the computer, the invite is dropped, not held for a later
        // subscriber.
        if (!_watchersByComputer.TryGetValue(computerId, out var watchers))
        {
            return;
        }

        foreach (var watcher in watchers.Values)
        {
            watcher.Writer.TryWrite(new SessionInviteDto(sessionToken, sessionType));   // unbounded → always succeeds
        }
    }

    public async IAsyncEnumerable<SessionInviteDto> Subscribe(string computerId, [EnumeratorCancellation] CancellationToken ct)
    {
        // This runs on the first MoveNextAsync, not at the Subscribe call, so invites sent before
        // then are not received.
        var watchers = _watchersByComputer.GetOrAdd(computerId, _ => new());
        var token = Guid.NewGuid();
        var channel = Channel.CreateUnbounded<SessionInviteDto>();
        watchers[token] = channel;

        try
        {
            await foreach (var invite in channel.Reader.ReadAllAsync(ct))
            {
                yield return invite;
            }
        }
        finally
        {
            // This runs when the consumer cancels or disposes the enumeration, so Notify stops
            // writing to an abandoned channel.
            watchers.TryRemove(token, out _);
        }
    }
}
