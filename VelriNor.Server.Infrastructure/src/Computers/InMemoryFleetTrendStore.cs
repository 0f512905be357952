/*
 * Holds per-tenant fleet CPU and RAM averages in memory as a UTC-stamped rolling window, which
 * readers get copied into a new list.
 */
using System.Collections.Concurrent;
using VelriNor.Server.Application.Computers;

namespace VelriNor.Server.Infrastructure.Computers;

/// <summary>Keeps up to <c>MaxPoints</c> per tenant; oldest entries evicted first.</summary>
public class InMemoryFleetTrendStore : IFleetTrendStore
{
    private const int MaxPoints = 200;

    private readonly ConcurrentDictionary<Guid, ConcurrentQueue<FleetTrendPointDto>> _pointsByTenant = new();

    public void AddSample(Guid tenantId, float avgCpuPct, float avgRamPct)
    {
        var queue = _pointsByTenant.GetOrAdd(tenantId, _ => new ConcurrentQueue<FleetTrendPointDto>());
        queue.Enqueue(new FleetTrendPointDto(
            DateTimeOffset.UtcNow,
            avgCpuPct,
            avgRamPct));

        // Dequeues from the front until at most 200 remain, so the 201st sample evicts the first
        // one.
        while (queue.Count > MaxPoints)
            queue.TryDequeue(out _);
    }

    public IReadOnlyList<FleetTrendPointDto> GetRecent(Guid tenantId)
    {
        // An unknown tenant yields an empty list without creating a queue.
        if (!_pointsByTenant.TryGetValue(tenantId, out var queue)) return [];
        return queue.ToList();
    }
}
