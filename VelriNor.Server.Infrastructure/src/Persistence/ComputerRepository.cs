using VelriNor.Server.Application.Computers;
using VelriNor.Server.Domain;
using Microsoft.EntityFrameworkCore;

namespace VelriNor.Server.Infrastructure.Persistence;

public class ComputerRepository(VelriNorDbContext db) : IComputerRepository
{
    /// <summary>Tracked: callers change the entity and then call SaveChangesAsync.</summary>
    public Task<Computer?> FindByIdAsync(Guid id, CancellationToken ct = default)
        => db.Computers.FirstOrDefaultAsync(c => c.Id == id, ct);

    public Task<bool> ExistsInTenantAsync(Guid computerId, Guid tenantId, CancellationToken ct = default)
        => db.Computers.AnyAsync(c => c.Id == computerId && c.TenantId == tenantId, ct);

    public Task<int> CountInTenantAsync(Guid tenantId, IReadOnlyCollection<Guid> computerIds, CancellationToken ct = default)
    {
        var ids = computerIds.Distinct().ToList();
        return db.Computers.CountAsync(c => c.TenantId == tenantId && ids.Contains(c.Id), ct);
    }

    public async Task<IReadOnlyList<Computer>> ListAsync(Guid tenantId, CancellationToken ct = default)
        => await db.Computers.Where(c => c.TenantId == tenantId).OrderBy(c => c.Hostname).ToListAsync(ct);

    public async Task<IReadOnlyList<Computer>> ListOnlineAsync(CancellationToken ct = default)
        => await db.Computers.Where(c => c.Status == ComputerStatus.Online).ToListAsync(ct);

    public async Task<IReadOnlyList<Guid>> ListTenantIdsAsync(CancellationToken ct = default)
        => await db.Computers.Select(c => c.TenantId).Distinct().ToListAsync(ct);

    public async Task<(int Online, int Offline, int Total)> GetStatusCountsAsync(Guid tenantId, CancellationToken ct = default)
    {
        var counts = await db.Computers.Where(c => c.TenantId == tenantId)
            .GroupBy(c => c.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        int Count(ComputerStatus status) => counts.Where(c => c.Status == status).Sum(c => c.Count);
        return (Count(ComputerStatus.Online), Count(ComputerStatus.Offline), counts.Sum(c => c.Count));
    }

    public async Task<IReadOnlyList<Computer>> MarkStaleOfflineAsync(DateTimeOffset cutoff, CancellationToken ct = default)
    {
        var stale = await db.Computers
            .Where(c => c.Status == ComputerStatus.Online && c.LastSeenAt < cutoff)
            .ToListAsync(ct);
        foreach (var computer in stale)
        {
            computer.Status = ComputerStatus.Offline;
        }
        await db.SaveChangesAsync(ct);
        return stale;
    }

    public async Task AddAsync(Computer computer, CancellationToken ct = default)
        => await db.Computers.AddAsync(computer, ct);

    public Task SaveChangesAsync(CancellationToken ct = default) => db.SaveChangesAsync(ct);
}
