/*
 * Holds a hardware snapshot keyed only by ComputerId. It records the CPU, total RAM in MB, the GPU
 * and each disk's size and free space.
 */
namespace VelriNor.Server.Domain;

/// <param name="SizeGb">Total size in GB.</param>
public record DiskInfo(string Name, double SizeGb, double FreeGb);

public class HardwareInventory
{
    public required Guid ComputerId { get; set; }
    public string? CpuModel { get; set; }
    public int CpuCores { get; set; }
    public long RamTotalMb { get; set; }
    public List<DiskInfo> Disks { get; set; } = new();
    public string? Gpu { get; set; }
    public DateTimeOffset CollectedAt { get; set; } = DateTimeOffset.UtcNow;
}
