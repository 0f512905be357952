using CommunityToolkit.Mvvm.ComponentModel;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>One computer as the Computers, Monitoring and Inventory pages list it; <see cref="Update"/> takes a newer row.</summary>
public partial class ComputerRowViewModel : ObservableObject
{
    [ObservableProperty] private ComputerRow _data;
    [ObservableProperty] private bool _isSelected;

    public ComputerRowViewModel(ComputerRow data) => _data = data;

    public string ComputerId => Data.ComputerId;
    public string Hostname => Data.Hostname;
    public string Name => Data.Hostname;
    public string Status => Data.Status;
    /// <summary>
    /// Trim drops the stray space when the OS name or version is empty.
    /// </summary>
    public string OperatingSystem => $"{Data.OsName} {Data.OsVersion}".Trim();
    public string IpAddress => Data.IpAddress;
    /// <summary>
    /// "g" is the short date and time in the current culture; a computer that never reported shows
    /// "Never".
    /// </summary>
    public string LastSeen => Data.LastSeenAt is { } at ? at.ToLocalTime().ToString("g") : "Never";
    public double CpuPercent => Data.CpuPct;
    public double RamPercent => Data.RamPct;
    /// <summary>
    /// Percentages are clamped to 0–1 for the bars: 130 gives 1, and -5 gives 0.
    /// </summary>
    public double CpuFraction => Math.Clamp(Data.CpuPct / 100, 0, 1);
    public double RamFraction => Math.Clamp(Data.RamPct / 100, 0, 1);

    public void Update(ComputerRow data) => Data = data;

    /// <summary>
    /// An empty property name tells bindings that every property changed, so all derived values
    /// re-read the new row.
    /// </summary>
    partial void OnDataChanged(ComputerRow value) => OnPropertyChanged(string.Empty);
}
