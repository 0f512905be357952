namespace VelriNor.Server.Application.Computers;

/// <summary>
/// Tenant-scoped store of fleet-trend samples: average CPU and RAM utilisation over time.
/// </summary>
public interface IFleetTrendStore
{
    /// <summary>
    /// Callers pass averages already taken over the tenant's fleet, as percentages.
    /// </summary>
    void AddSample(Guid tenantId, float avgCpuPct, float avgRamPct);

    IReadOnlyList<FleetTrendPointDto> GetRecent(Guid tenantId);
}
