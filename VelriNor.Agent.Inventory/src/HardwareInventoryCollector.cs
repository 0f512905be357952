/*
 * Reads processor, memory, fixed-disk and video-controller details through WMI queries and packs
 * them into one HardwareSnapshot. Collect calls each private helper in turn. Each helper creates
 * and disposes its own ManagementObjectSearcher, so the helpers share no state and their order
 * does not matter. Single-value properties go through QueryFirst, which reads only the first
 * returned object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;

namespace VelriNor.Agent.Inventory;

public record DiskSnapshot(string Name, double SizeGb, double FreeGb);

public record HardwareSnapshot(
    string CpuModel,
    int CpuCores,
    long RamTotalMb,
    IReadOnlyList<DiskSnapshot> Disks,
    string? Gpu);

[SupportedOSPlatform("windows")]
public interface IHardwareInventoryCollector
{
    HardwareSnapshot Collect();
}

[SupportedOSPlatform("windows")]
public class HardwareInventoryCollector : IHardwareInventoryCollector
{
    public HardwareSnapshot Collect() => new(
        CpuModel:   CollectCpuModel()!,
        CpuCores:   CollectCpuCores(),
        RamTotalMb: CollectRamTotalMb(),
        Disks:      CollectDisks(),
        Gpu:        CollectGpu());

    private static string? CollectCpuModel() =>
        QueryFirst("SELECT Name FROM Win32_Processor", "Name");

    private static int CollectCpuCores()
    {
        using var s = new ManagementObjectSearcher("SELECT NumberOfCores FROM Win32_Processor");
        // Cores are summed over every Win32_Processor instance, so two sockets of 8 cores report
        // 16; a missing NumberOfCores counts as 0.
        return s.Get().Cast<ManagementBaseObject>().Sum(o =>
            Convert.ToInt32(o["NumberOfCores"] ?? 0));
    }

    private static long CollectRamTotalMb()
    {
        var v = QueryFirst("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem",
            "TotalPhysicalMemory");
        // Integer division turns bytes into MiB, e.g. 17179869184 / 1048576 = 16384; an empty
        // query result gives 0.
        return v is null ? 0 : Convert.ToInt64(v) / (1024L * 1024L);
    }

    private static List<DiskSnapshot> CollectDisks()
    {
        var result = new List<DiskSnapshot>();
        // DriveType=3 → fixed local disks only; network and optical excluded
        using var s = new ManagementObjectSearcher(
            "SELECT DeviceID, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3");
        foreach (var obj in s.Get().Cast<ManagementBaseObject>())
        {
            // Missing Size or FreeSpace becomes 0.0 instead of failing the conversion.
            var sizeBytes = obj["Size"]      is null ? 0.0 : Convert.ToDouble(obj["Size"]);
            var freeBytes = obj["FreeSpace"] is null ? 0.0 : Convert.ToDouble(obj["FreeSpace"]);
            // Bytes become GiB rounded to one decimal, e.g. 500107862016 / 1073741824 ≈ 465.76 →
            // 465.8; a missing DeviceID becomes "?".
            result.Add(new DiskSnapshot(
                Name:   obj["DeviceID"]?.ToString() ?? "?",
                SizeGb: Math.Round(sizeBytes / (1024.0 * 1024.0 * 1024.0), 1),
                FreeGb: Math.Round(freeBytes  / (1024.0 * 1024.0 * 1024.0), 1)));
        }
        return result;
    }

    /// <summary>
    /// Only the first video controller is reported; with none the result is null.
    /// </summary>
    private static string? CollectGpu() =>
        QueryFirst("SELECT Name FROM Win32_VideoController", "Name");

    private static string? QueryFirst(string query, string property)
    {
        using var s = new ManagementObjectSearcher(query);
        // The result is null when the query returns no objects or the property is null.
        return s.Get().Cast<ManagementBaseObject>().FirstOrDefault()?[property]?.ToString();
    }
}
