using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>One role in the Roles page's list.</summary>
public sealed class RoleListItemViewModel(RoleDetailData data)
{
    public RoleDetailData Data { get; } = data;
    public string Name => Data.Name;
    public string Description => Data.Description ?? string.Empty;
    public bool IsBuiltin => Data.IsBuiltin;
}

/// <summary>The permissions of one catalogue group (Account, Users, Roles…) for the role being edited.</summary>
public partial class PermissionGroupViewModel : ObservableObject
{
    private readonly bool _readOnly;

    public PermissionGroupViewModel(string title, IEnumerable<PermissionInfoData> items, ISet<string> granted, bool readOnly, Action changed)
    {
        Title = title;
        _readOnly = readOnly;
        Permissions = items.Select(p => new PermissionToggleViewModel(p, granted.Contains(p.Code), () =>
        {
            OnPropertyChanged(nameof(ToggleAllText));
            changed();
        })).ToList();
    }

    public string Title { get; }
    public IReadOnlyList<PermissionToggleViewModel> Permissions { get; }

    public string ToggleAllText => Permissions.All(p => p.IsGranted) ? "Clear all" : "Select all";

    /// <summary>Turns the whole group on, or off when it is all on already, leaving the other groups alone.</summary>
    [RelayCommand]
    private void ToggleAll()
    {
        if (_readOnly) return;
        var grant = !Permissions.All(p => p.IsGranted);
        foreach (var permission in Permissions) permission.IsGranted = grant;
    }
}

/// <summary>One permission of the role being edited, granted or not.</summary>
public partial class PermissionToggleViewModel(PermissionInfoData info, bool granted, Action changed) : ObservableObject
{
    [ObservableProperty] private bool _isGranted = granted;

    public string Key => info.Code;
    public string Label => info.DisplayName;
    public string Description => info.Description;
    public bool HasDescription => !string.IsNullOrWhiteSpace(info.Description);

    partial void OnIsGrantedChanged(bool value) => changed();
}
