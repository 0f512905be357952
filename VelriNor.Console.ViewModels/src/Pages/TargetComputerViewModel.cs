using CommunityToolkit.Mvvm.ComponentModel;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>A computer the new deployment can go to; ticked when it is one of the targets.</summary>
public partial class TargetComputerViewModel(string computerId, string displayName) : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public string ComputerId { get; } = computerId;
    public string DisplayName { get; } = displayName;
}
