/*
 * Stores and reads per-computer hardware and software inventory through an Entity Framework Core
 * context. Write methods only stage changes on the shared context, and nothing reaches the
 * database until SaveChangesAsync, so a hardware upsert and a software replacement can be
 * committed together.
 */
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Domain;
using Microsoft.EntityFrameworkCore;

namespace VelriNor.Server.Infrastructure.Persistence;

public class InventoryRepository : IInventoryRepository
{
    private VelriNorDbContext _db;

    public InventoryRepository(VelriNorDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// If no row exists for the computer, the given object is added unchanged; otherwise its fields
    /// are copied onto the loaded row and CollectedAt is set to the current UTC time.
    /// </summary>
    public async Task UpsertHardwareAsync(HardwareInventory hardware, CancellationToken ct = default)
    {
        HardwareInventory? existing = await _db.HardwareInventories
            .FirstOrDefaultAsync(h => h.ComputerId == hardware.ComputerId, ct);
        if (existing is null)
        {
            await _db.HardwareInventories.AddAsync(hardware, ct);
            return;
        }

        existing.CpuModel   = hardware.CpuModel;
        existing.CpuCores   = hardware.CpuCores;
        existing.RamTotalMb = hardware.RamTotalMb;
        existing.Disks      = hardware.Disks;
        existing.Gpu        = hardware.Gpu;
        existing.CollectedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Removes all stored items for the computer, then adds the new list; an empty list leaves none
    /// once saved.
    /// </summary>
    public async Task ReplaceSoftwareAsync(Guid computerId, IReadOnlyList<SoftwareInventoryItem> items, CancellationToken ct = default)
    {
        List<SoftwareInventoryItem> existing = await _db.SoftwareInventoryItems
            .Where(s => s.ComputerId == computerId)
            .ToListAsync(ct);
        _db.SoftwareInventoryItems.RemoveRange(existing);
        await _db.SoftwareInventoryItems.AddRangeAsync(items, ct);
    }

    public Task<HardwareInventory?> GetHardwareAsync(Guid computerId, CancellationToken ct = default)
        => _db.HardwareInventories.FirstOrDefaultAsync(h => h.ComputerId == computerId, ct);

    /// <summary>
    /// Computers without a hardware row are missing from the result, not mapped to an empty list.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<DiskInfo>>> GetDisksAsync(IReadOnlyCollection<Guid> computerIds, CancellationToken ct = default)
    {
        var rows = await _db.HardwareInventories
            .Where(h => computerIds.Contains(h.ComputerId))
            .Select(h => new { h.ComputerId, h.Disks })
            .ToListAsync(ct);
        return rows.ToDictionary(r => r.ComputerId, r => (IReadOnlyList<DiskInfo>)r.Disks);
    }

    /// <summary>
    /// Items come back sorted by Name.
    /// </summary>
    public async Task<IReadOnlyList<SoftwareInventoryItem>> GetSoftwareAsync(Guid computerId, CancellationToken ct = default)
        => await _db.SoftwareInventoryItems
            .Where(s => s.ComputerId == computerId)
            .OrderBy(s => s.Name)
            .ToListAsync(ct);

    /// <summary>
    /// Commits all changes staged on the context.
    /// </summary>
    public Task SaveChangesAsync(CancellationToken ct = default) => _db.SaveChangesAsync(ct);
}
