using CommunityToolkit.Mvvm.ComponentModel;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>One figure of the Dashboard's KPI row; <see cref="IconKey"/> names an icon resource, <see cref="AccentToken"/> a tone.</summary>
public partial class KpiViewModel(string label, string iconKey, string accentToken) : ObservableObject
{
    [ObservableProperty] private string _value = "—";

    public string Label { get; } = label;
    public string IconKey { get; } = iconKey;
    public string AccentToken { get; } = accentToken;
}
