using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>
/// The Roles page: what each role may do. The selected role's name, description and permissions are edited here and
/// saved together; the built-in role is read-only (it always has every permission), as on the portal's Roles page.
/// </summary>
public partial class RolesViewModel(IUserAdminClient admin) : PageViewModel
{
    private IReadOnlyList<PermissionInfoData> _catalog = [];

    public ObservableCollection<RoleListItemViewModel> Roles { get; } = [];
    public ObservableCollection<PermissionGroupViewModel> PermissionGroups { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(IsBuiltinSelected), nameof(IsEditable), nameof(IsDirty))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand))]
    private RoleListItemViewModel? _selectedRole;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string? _editName;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDirty))] private string? _editDescription;
    [ObservableProperty] private string? _statusText;

    public bool HasSelection => SelectedRole is not null;
    public bool IsBuiltinSelected => SelectedRole?.IsBuiltin == true;
    public bool IsEditable => SelectedRole is { IsBuiltin: false };

    private IReadOnlyList<string> GrantedCodes =>
        PermissionGroups.SelectMany(g => g.Permissions).Where(p => p.IsGranted).Select(p => p.Key).ToList();

    private bool DetailsChanged => SelectedRole is { } role
        && ((EditName ?? "").Trim() != role.Name || (EditDescription ?? "").Trim() != role.Description);

    private bool PermissionsChanged => SelectedRole is { } role
        && !role.Data.PermissionCodes.ToHashSet(StringComparer.Ordinal).SetEquals(GrantedCodes);

    /// <summary>Save would change something; never for the built-in role.</summary>
    public bool IsDirty => IsEditable && (DetailsChanged || PermissionsChanged);

    public override async Task OnNavigatedToAsync(string? computerId)
    {
        try
        {
            await LoadAsync(SelectedRole?.Data.RoleId);
            IsLocked = false;
        }
        catch (Exception ex)
        {
            // Without users.manage the shell shows its permission notice over the page.
            IsLocked = SessionErrors.IsDenied(ex);
            StatusText = AdminErrors.Describe(ex, "load roles");
        }
    }

    /// <summary>Reloads the list (and the catalogue once), selecting the role with <paramref name="selectRoleId"/> or else the first.</summary>
    private async Task LoadAsync(string? selectRoleId = null)
    {
        if (_catalog.Count == 0) _catalog = await admin.ListPermissionCatalogAsync();
        var roles = await admin.ListRolesAsync();
        Roles.Clear();
        foreach (var role in roles) Roles.Add(new RoleListItemViewModel(role));
        SelectedRole = Roles.FirstOrDefault(r => r.Data.RoleId == selectRoleId) ?? Roles.FirstOrDefault();
    }

    partial void OnSelectedRoleChanged(RoleListItemViewModel? value) => Open(value);

    /// <summary>Shows the role's saved details and grants in the editor.</summary>
    private void Open(RoleListItemViewModel? role)
    {
        EditName = role?.Name;
        EditDescription = role?.Description;
        PermissionGroups.Clear();
        if (role is null) return;
        var granted = role.Data.PermissionCodes.ToHashSet(StringComparer.Ordinal);
        foreach (var group in _catalog.GroupBy(p => p.Group))
            PermissionGroups.Add(new PermissionGroupViewModel(group.Key, group, granted, role.IsBuiltin, () => OnPropertyChanged(nameof(IsDirty))));
        OnPropertyChanged(nameof(IsDirty));
    }

    [RelayCommand]
    private void Discard()
    {
        Open(SelectedRole);
        StatusText = null;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (!IsDirty || SelectedRole is not { } role) return;
        var name = (EditName ?? "").Trim();
        if (name.Length == 0)
        {
            StatusText = "The role needs a name.";
            return;
        }

        var detailsChanged = DetailsChanged;
        var permissionsChanged = PermissionsChanged;
        var codes = GrantedCodes;
        await RunAsync(async () =>
        {
            if (detailsChanged) await admin.UpdateRoleAsync(role.Data.RoleId, name, (EditDescription ?? "").Trim());
            if (permissionsChanged) await admin.SetRolePermissionsAsync(role.Data.RoleId, codes);
            await LoadAsync(role.Data.RoleId);
            StatusText = $"Saved \"{name}\".";
        }, "save the role");
    }

    /// <summary>Creates a role with no permissions under the first free "New role" name and selects it.</summary>
    [RelayCommand]
    private async Task NewAsync()
    {
        if (IsDirty)
        {
            StatusText = "Save or discard the changes to the current role first.";
            return;
        }

        var name = "New role";
        for (var n = 2; Roles.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)); n++)
            name = $"New role {n}";
        await RunAsync(async () =>
        {
            var roleId = await admin.CreateRoleAsync(name, string.Empty, []);
            await LoadAsync(roleId);
            StatusText = $"Created \"{name}\". Choose its permissions, then Save.";
        }, "create a role");
    }

    /// <summary>An editable copy of the selected role, with its permissions.</summary>
    [RelayCommand]
    private async Task DuplicateAsync()
    {
        if (SelectedRole is not { } role) return;
        if (IsDirty)
        {
            StatusText = "Save or discard the changes to the current role first.";
            return;
        }

        await RunAsync(async () =>
        {
            var roleId = await admin.DuplicateRoleAsync(role.Data.RoleId);
            await LoadAsync(roleId);
            StatusText = $"Duplicated \"{role.Name}\".";
        }, "duplicate the role");
    }

    /// <summary>Deletes the selected role; the view asks first. The server refuses while users have it.</summary>
    [RelayCommand(CanExecute = nameof(IsEditable))]
    private async Task DeleteAsync()
    {
        if (SelectedRole is not { IsBuiltin: false } role) return;
        await RunAsync(async () =>
        {
            await admin.DeleteRoleAsync(role.Data.RoleId);
            await LoadAsync();
            StatusText = $"Deleted \"{role.Name}\".";
        }, "delete the role");
    }

    private async Task RunAsync(Func<Task> action, string what)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            StatusText = AdminErrors.Describe(ex, what);
        }
    }
}
