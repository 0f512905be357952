using CommunityToolkit.Mvvm.ComponentModel;
using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>One console account on the Users page; picking another role in its row changes the user's role.</summary>
public partial class UserRowViewModel : ObservableObject
{
    private readonly Func<UserRowViewModel, RoleData, Task> _changeRole;

    [ObservableProperty] private RoleData? _selectedRole;

    public UserRowViewModel(ManagedUserData data, IReadOnlyList<RoleData> roles, bool isSelf, Func<UserRowViewModel, RoleData, Task> changeRole)
    {
        Data = data;
        Roles = roles;
        IsSelf = isSelf;
        _changeRole = changeRole;
        _selectedRole = RoleOf(data);
    }

    public ManagedUserData Data { get; }
    public IEnumerable<RoleData> Roles { get; }
    public bool IsSelf { get; }

    public string Email => Data.Email;
    public string DisplayName => string.IsNullOrWhiteSpace(Data.DisplayName) ? "—" : Data.DisplayName;
    public string? Badge => IsSelf ? "You" : Data.MustChangePassword ? "Temporary password" : null;
    public bool IsActive => Data.IsActive;
    public string StatusLabel => IsActive ? "Active" : "Deactivated";
    public string ActiveToggleTip => IsActive ? "Deactivate user" : "Reactivate user";
    public string LastSignInDisplay => Data.LastLoginAt is { } at ? at.ToLocalTime().ToString("g") : "Never";

    /// <summary>Reset, (de)activate and delete are for other accounts; your own password is changed in Settings.</summary>
    public bool CanManage => !IsSelf;

    /// <summary>Puts the picker back on the user's stored role, without changing it on the server.</summary>
    public void RevertRole()
    {
#pragma warning disable MVVMTK0034 // set the field so the revert is not sent as a change
        _selectedRole = RoleOf(Data);
#pragma warning restore MVVMTK0034
        OnPropertyChanged(nameof(SelectedRole));
    }

    private RoleData? RoleOf(ManagedUserData data) => Roles.FirstOrDefault(r => r.RoleId == data.RoleId);

    partial void OnSelectedRoleChanged(RoleData? value)
    {
        if (value is not null && value.RoleId != Data.RoleId)
            _ = _changeRole(this, value);
    }
}
