using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using VelriNor.Server.Application.Deployments;

namespace VelriNor.Server.Infrastructure.Deployments;

/// <summary>
/// Per-process pub/sub for deployment state changes. A host subscribes while it watches its job
/// queue; publishing any state change fans a notification out to every live watcher of that
/// computer.
/// </summary>
public class InMemoryDeploymentNotifier : IDeploymentNotifier
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Channel<DeploymentJobDto>>> _watchersByComputer = new();

    public void Notify(string computerId, DeploymentJobDto job)
    {
        // A change published while this computer has no watchers is dropped, not buffered.
        if (!_watchersByComputer.TryGetValue(computerId, out var watchers)) return;
        foreach (var channel in watchers.Values)
            channel.Writer.TryWrite(job);
    }

    public async IAsyncEnumerable<DeploymentJobDto> Subscribe(
        string computerId, [EnumeratorCancellation] CancellationToken ct)
    {
        var watchers = _watchersByComputer.GetOrAdd(computerId, _ => new());
        var id = Guid.NewGuid();
        // Unbounded, so TryWrite in Notify never fails or waits on a slow reader; unread jobs
        // accumulate in memory instead.
        var channel = Channel.CreateUnbounded<DeploymentJobDto>();
        watchers[id] = channel;
        try
        {
            await foreach (var item in channel.Reader.ReadAllAsync(ct))
                yield return item;
        }
        finally
        {
            // Runs when enumeration stops or ct cancels, so later notifications skip this watcher.
            watchers.TryRemove(id, out _);
        }
    }
}
