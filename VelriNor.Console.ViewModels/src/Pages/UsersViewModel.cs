using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;

namespace VelriNor.Console.ViewModels.Pages;

/// <summary>The Users page: console accounts, their roles and sign-in status; the view's dialogs call the jobs here.</summary>
public partial class UsersViewModel(IUserAdminClient admin, IUserClient users) : PageViewModel
{
    /// <summary>
    /// This is used to mark the operator's own row.
    /// </summary>
    private string? _currentUserId;

    [ObservableProperty] private IReadOnlyList<RoleData> _roles = [];
    [ObservableProperty] private string? _statusText;

    public ObservableCollection<UserRowViewModel> Rows { get; } = [];

    public override async Task OnNavigatedToAsync(string? computerId)
    {
        try
        {
            _currentUserId = (await users.GetCurrentUserAsync()).UserId;
            // Roles are loaded before the users because every row is built with this role list.
            Roles = (await admin.ListRolesAsync()).Select(r => new RoleData(r.RoleId, r.Name)).ToList();
            await LoadUsersAsync();
            // The lock is lifted only after a full successful load.
            IsLocked = false;
            StatusText = null;
        }
        catch (Exception ex)
        {
            // Without users.manage the shell shows its permission notice over the page.
            IsLocked = SessionErrors.IsDenied(ex);
            StatusText = AdminErrors.Describe(ex, "load users");
        }
    }

    private async Task LoadUsersAsync()
    {
        var list = await admin.ListUsersAsync();
        // Rows are cleared only once the new list has arrived, so a failed reload keeps the old
        // rows.
        Rows.Clear();
        foreach (var user in list)
            Rows.Add(new UserRowViewModel(user, Roles, user.UserId == _currentUserId, ChangeRoleAsync));
    }

    /// <summary>The form's rules, as the portal's Users page holds them.</summary>
    private static string? Check(UserForm form, bool adding) =>
        string.IsNullOrWhiteSpace(form.Email) ? "Enter an email address."
        : form.Role is null ? "Choose a role."
        : adding && form.Password is { Length: < 10 } ? "The password must be at least 10 characters."
        : null;

    public async Task<UserActionResult> AddUserAsync(UserForm form)
    {
        // The form is checked before any server call, and a problem comes back in the result
        // instead of being thrown.
        if (Check(form, adding: true) is { } problem) return new UserActionResult(null, problem);
        var email = form.Email.Trim();
        try
        {
            // The server's reply is passed back in the result so the dialog can show it.
            var temporary = await admin.CreateUserAsync(email, form.DisplayName.Trim(), form.Password, form.Role.RoleId);
            StatusText = $"Added {email}.";
            await LoadUsersAsync();
            return new UserActionResult(temporary, null);
        }
        catch (Exception ex)
        {
            return new UserActionResult(null, AdminErrors.Describe(ex, "add the user"));
        }
    }

    public async Task<UserActionResult> EditUserAsync(UserRowViewModel row, UserForm form)
    {
        if (Check(form, adding: false) is { } problem) return new UserActionResult(null, problem);
        var email = form.Email.Trim();
        try
        {
            await admin.UpdateUserAsync(row.Data.UserId, email, form.DisplayName.Trim(), form.Role.RoleId);
            StatusText = $"Saved {email}.";
            await LoadUsersAsync();
            return new UserActionResult(null, null);
        }
        catch (Exception ex)
        {
            return new UserActionResult(null, AdminErrors.Describe(ex, "save the user"));
        }
    }

    private async Task ChangeRoleAsync(UserRowViewModel row, RoleData role)
    {
        try
        {
            await admin.UpdateUserRoleAsync(row.Data.UserId, role.RoleId);
            StatusText = $"{row.Email} is now {role.Name}.";
            await LoadUsersAsync();
        }
        catch (Exception ex)
        {
            // The row's selection is put back to its previous role, since the server didn't take
            // the change.
            row.RevertRole();
            StatusText = AdminErrors.Describe(ex, "change the role");
        }
    }

    /// <summary>The new temporary password, shown once; null when the reset failed (StatusText says why).</summary>
    public async Task<string?> ResetPasswordAsync(UserRowViewModel row)
    {
        try
        {
            var temporary = await admin.ResetUserPasswordAsync(row.Data.UserId);
            StatusText = $"Password reset for {row.Email}; they must choose a new one at next sign-in.";
            await LoadUsersAsync();
            return temporary;
        }
        catch (Exception ex)
        {
            StatusText = AdminErrors.Describe(ex, "reset the password");
            return null;
        }
    }

    public async Task SetActiveAsync(UserRowViewModel row, bool active)
    {
        try
        {
            await admin.SetUserActiveAsync(row.Data.UserId, active);
            StatusText = active ? $"Reactivated {row.Email}." : $"Deactivated {row.Email}; their sessions were signed out.";
            await LoadUsersAsync();
        }
        catch (Exception ex)
        {
            StatusText = AdminErrors.Describe(ex, active ? "reactivate the user" : "deactivate the user");
        }
    }

    public async Task DeleteAsync(UserRowViewModel row)
    {
        try
        {
            await admin.DeleteUserAsync(row.Data.UserId);
            StatusText = $"Deleted {row.Email}.";
            await LoadUsersAsync();
        }
        catch (Exception ex)
        {
            StatusText = AdminErrors.Describe(ex, "delete the user");
        }
    }
}
