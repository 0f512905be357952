/*
 * Declares per-computer inventory storage. Hardware is upserted and software is replaced as a
 * whole list. Disks are read for many computers at once, keyed by computer id.
 */
namespace VelriNor.Server.Application.Computers;

using VelriNor.Server.Domain;

public interface IInventoryRepository
{
    Task UpsertHardwareAsync(HardwareInventory hardware, CancellationToken ct = default);
    Task ReplaceSoftwareAsync(Guid computerId, IReadOnlyList<SoftwareInventoryItem> items, CancellationToken ct = default);
    Task<HardwareInventory?> GetHardwareAsync(Guid computerId, CancellationToken ct = default);
    Task<IReadOnlyDictionary<Guid, IReadOnlyList<DiskInfo>>> GetDisksAsync(IReadOnlyCollection<Guid> computerIds, CancellationToken ct = default);
    Task<IReadOnlyList<SoftwareInventoryItem>> GetSoftwareAsync(Guid computerId, CancellationToken ct = default);
    /// <summary>
    /// Saving is a separate call from the write methods.
    /// </summary>
    Task SaveChangesAsync(CancellationToken ct = default);
}
