using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>The Computers page's detail pane: overview, hardware, disks and installed software of one computer.</summary>
public sealed class ComputerDetailViewModel(ComputerDetailData data)
{
    private readonly ComputerRowViewModel _summary = new(data.Summary);

    public string Hostname => _summary.Hostname;
    public string Status => _summary.Status;
    public string OperatingSystem => _summary.OperatingSystem;
    public string IpAddress => _summary.IpAddress;
    public string AgentVersion => data.Summary.AgentVersion;
    public string Cpu => data.CpuModel;
    public string Cores => data.CpuCores.ToString();
    public string Ram => $"{data.RamTotalMb / 1024.0:0.#} GB";
    public string Gpu => data.Gpu;
    public IReadOnlyList<DiskRowViewModel> Disks { get; } = data.Disks.Select(d => new DiskRowViewModel(d)).ToList();
    public IReadOnlyList<SoftwareEntryData> Software => data.Software;
}

/// <summary>One disk of the detail's hardware tab: its name, free space and how full it is.</summary>
public sealed class DiskRowViewModel(DiskData disk)
{
    public string Name => disk.Name;
    public string SizeText => $"{disk.FreeGb:0.#} GB free of {disk.SizeGb:0.#} GB";
    public double UsedFraction => disk.SizeGb > 0 ? Math.Clamp(1 - disk.FreeGb / disk.SizeGb, 0, 1) : 0;
}
