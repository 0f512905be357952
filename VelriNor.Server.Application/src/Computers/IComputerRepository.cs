namespace VelriNor.Server.Application.Computers;

using VelriNor.Server.Domain;

/// <summary>
/// Computer persistence lives here so the application layer stays free of EF Core.
/// </summary>
public interface IComputerRepository
{
    /// <summary>
    /// Not tenant-scoped; ownership checks go through ExistsInTenantAsync or CountInTenantAsync.
    /// </summary>
    Task<Computer?> FindByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>True when the given computer exists AND belongs to the given tenant.</summary>
    Task<bool> ExistsInTenantAsync(Guid computerId, Guid tenantId, CancellationToken ct = default);

    /// <summary>How many of the given computer ids exist within the tenant (batch validation for fleet actions).</summary>
    Task<int> CountInTenantAsync(Guid tenantId, IReadOnlyCollection<Guid> computerIds, CancellationToken ct = default);

    /// <summary>
    /// Tenant-scoped, unlike ListOnlineAsync and MarkStaleOfflineAsync.
    /// </summary>
    Task<IReadOnlyList<Computer>> ListAsync(Guid tenantId, CancellationToken ct = default);

    /// <summary>Cross-tenant: the computers currently online.</summary>
    Task<IReadOnlyList<Computer>> ListOnlineAsync(CancellationToken ct = default);

    /// <summary>Cross-tenant enumeration, used by background sweeps.</summary>
    Task<IReadOnlyList<Guid>> ListTenantIdsAsync(CancellationToken ct = default);

    /// <summary>Fleet status counts (online, offline, total) for one tenant.</summary>
    Task<(int Online, int Offline, int Total)> GetStatusCountsAsync(Guid tenantId, CancellationToken ct = default);

    /// <summary>
    /// Cross-tenant; it returns the computers it marked, so callers can act on each one.
    /// </summary>
    Task<IReadOnlyList<Computer>> MarkStaleOfflineAsync(DateTimeOffset cutoff, CancellationToken ct = default);

    Task AddAsync(Computer computer, CancellationToken ct = default);

    /// <summary>Persists any changes tracked by this repository.</summary>
    Task SaveChangesAsync(CancellationToken ct = default);
}
