using System.Runtime.InteropServices;

namespace VelriNor.Agent.Core;

/// <summary>The machine's CPU and memory load for the heartbeat (Windows: GetSystemTimes / GlobalMemoryStatusEx;
/// Linux: /proc/stat and /proc/meminfo; elsewhere 0). CPU is the busy share since the previous reading.</summary>
internal sealed class SystemLoad
{
    private (ulong Idle, ulong Total) _last;

    public float CpuPercent()
    {
        var now = ReadCpuTimes();
        var (idle, total) = (now.Idle - _last.Idle, now.Total - _last.Total);
        _last = now;
        return total == 0 ? 0 : 100f * (total - idle) / total;
    }

    public static float RamPercent()
    {
        if (OperatingSystem.IsWindows())
        {
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            return GlobalMemoryStatusEx(ref status) ? status.MemoryLoad : 0;
        }
        if (!File.Exists("/proc/meminfo"))
            return 0;
        var kb = File.ReadLines("/proc/meminfo").Select(l => l.Split(':', 2))
            .Where(p => p.Length == 2).ToDictionary(p => p[0], p => ulong.Parse(p[1].Trim().Split(' ')[0]));
        return kb.TryGetValue("MemTotal", out var total) && total > 0 && kb.TryGetValue("MemAvailable", out var available)
            ? 100f * (total - available) / total
            : 0;
    }

    private static (ulong Idle, ulong Total) ReadCpuTimes()
    {
        if (OperatingSystem.IsWindows())
            return GetSystemTimes(out var idle, out var kernel, out var user) ? (idle, kernel + user) : default; // kernel includes idle
        if (!File.Exists("/proc/stat"))
            return default;
        // cpu  user nice system idle iowait irq softirq steal ...
        var ticks = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(ulong.Parse).ToArray();
        return (ticks[3] + ticks[4], ticks.Take(8).Aggregate(0UL, (sum, t) => sum + t));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
}
