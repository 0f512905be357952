using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelriNor.Console.ViewModels.Navigation;

/// <summary>
/// One sidebar entry: the page it opens, the permission that lets the operator use it and the
/// licence feature it needs. Locked entries stay listed and say why in their tooltip.
/// </summary>
public partial class NavItemViewModel : ObservableObject
{
    public NavItemViewModel(string title, string iconKey, Type pageType, string? permission, string? feature, ICommand command)
    {
        Title = title;
        IconKey = iconKey;
        PageType = pageType;
        Permission = permission;
        Feature = feature;
        Command = command;
        _toolTip = title;
    }

    public string Title { get; }
    public string IconKey { get; }
    public Type PageType { get; }
    public string? Permission { get; }
    public string? Feature { get; }
    public ICommand Command { get; }

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private string _toolTip;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBadge))]
    private int _badgeCount;

    public bool HasBadge => BadgeCount > 0;
}
