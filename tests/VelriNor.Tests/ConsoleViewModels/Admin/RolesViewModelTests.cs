using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Tests.ConsoleServices;

namespace VelriNor.Tests.ConsoleViewModels.Admin;

/// <summary>The Roles page's jobs against the server behind the licence gate (<see cref="ConsoleServerHost"/>).</summary>
[Collection(ConsoleServerCollection.Name)]
public class RolesViewModelTests(ConsoleServerHost server)
{
    /// <summary>
    /// Set by OpenAsync and used to read the server's state after page actions.
    /// </summary>
    private UserAdminClient _admin = null!;

    private async Task<RolesViewModel> OpenAsync()
    {
        var console = await server.Connect().SignedInAsync();
        _admin = new UserAdminClient(console.Channel);
        var page = new RolesViewModel(_admin);
        await page.OnNavigatedToAsync(null);
        return page;
    }

    private static async Task<RolesViewModel> WithNewRoleAsync(RolesViewModel page)
    {
        await page.NewCommand.ExecuteAsync(null);
        // A new role gets a generated name starting with "New role".
        Assert.StartsWith("New role", page.SelectedRole!.Name);
        return page;
    }

    private static IEnumerable<PermissionToggleViewModel> All(RolesViewModel page) => page.PermissionGroups.SelectMany(g => g.Permissions);

    [Fact]
    public async Task The_built_in_role_is_shown_with_every_permission_and_cannot_be_changed()
    {
        var page = await OpenAsync();
        page.SelectedRole = page.Roles.Single(r => r.IsBuiltin);

        Assert.True(page.IsBuiltinSelected);
        Assert.False(page.IsEditable);
        Assert.False(page.DeleteCommand.CanExecute(null));
        Assert.All(All(page), p => Assert.True(p.IsGranted));

        // Toggling, unticking, renaming and saving a built-in role must all have no effect: it
        // stays clean and is still "Admins" on the server.
        page.PermissionGroups[0].ToggleAllCommand.Execute(null);
        All(page).First().IsGranted = false;
        page.EditName = "Renamed";
        await page.SaveCommand.ExecuteAsync(null);

        Assert.False(page.IsDirty);
        Assert.Contains(await _admin.ListRolesAsync(), r => r.IsBuiltin && r.Name == "Admins");
    }

    [Fact]
    public async Task A_new_role_starts_without_permissions_and_its_edits_are_saved()
    {
        var page = await WithNewRoleAsync(await OpenAsync());
        Assert.True(page.IsEditable);
        Assert.DoesNotContain(All(page), p => p.IsGranted);

        // A unique suffix, because the database is shared across tests and the role is looked up
        // below with Single by name.
        var name = "Helpdesk " + Guid.NewGuid().ToString("N")[..6];
        page.EditName = name;
        page.EditDescription = "First line";
        page.PermissionGroups[0].ToggleAllCommand.Execute(null);
        Assert.True(page.IsDirty);
        await page.SaveCommand.ExecuteAsync(null);

        var saved = (await _admin.ListRolesAsync()).Single(r => r.Name == name);
        Assert.Equal("First line", saved.Description);
        // Compared order-insensitively: the saved codes are exactly the first group's keys.
        Assert.Equal(page.PermissionGroups[0].Permissions.Select(p => p.Key).Order(), saved.PermissionCodes.Order());
        Assert.False(page.IsDirty);
    }

    [Fact]
    public async Task Select_all_turns_one_group_on_then_off_and_discard_puts_it_back()
    {
        var page = await WithNewRoleAsync(await OpenAsync());
        // A second group is needed to check that toggling one group leaves the others alone.
        Assert.True(page.PermissionGroups.Count > 1);
        var group = page.PermissionGroups[1];
        Assert.Equal("Select all", group.ToggleAllText);

        group.ToggleAllCommand.Execute(null);

        Assert.All(group.Permissions, p => Assert.True(p.IsGranted));
        Assert.Equal("Clear all", group.ToggleAllText);
        Assert.DoesNotContain(page.PermissionGroups.Except([group]).SelectMany(g => g.Permissions), p => p.IsGranted);
        Assert.True(page.IsDirty);

        // Toggling back to the saved state clears IsDirty, so dirtiness is judged against the
        // saved state, not by counting edits.
        group.ToggleAllCommand.Execute(null);
        Assert.Equal("Select all", group.ToggleAllText);
        Assert.False(page.IsDirty);

        // Discard after a toggle restores the all-off state.
        group.ToggleAllCommand.Execute(null);
        page.DiscardCommand.Execute(null);

        Assert.False(page.IsDirty);
        Assert.DoesNotContain(All(page), p => p.IsGranted);
    }

    [Fact]
    public async Task A_role_needs_a_name()
    {
        var page = await WithNewRoleAsync(await OpenAsync());
        var name = page.SelectedRole!.Name;
        // A whitespace-only name counts as no name, and the old name stays on the server.
        page.EditName = "  ";

        await page.SaveCommand.ExecuteAsync(null);

        Assert.Equal("The role needs a name.", page.StatusText);
        Assert.Contains(await _admin.ListRolesAsync(), r => r.Name == name);
    }

    [Fact]
    public async Task Duplicating_the_built_in_role_makes_an_editable_copy_with_its_permissions()
    {
        var page = await OpenAsync();
        page.SelectedRole = page.Roles.Single(r => r.IsBuiltin);

        await page.DuplicateCommand.ExecuteAsync(null);

        Assert.True(page.IsEditable);
        // The copy gets a name different from the built-in role's.
        Assert.NotEqual("Admins", page.SelectedRole!.Name);
        Assert.All(All(page), p => Assert.True(p.IsGranted));
    }

    [Fact]
    public async Task Deleting_removes_the_role()
    {
        var page = await WithNewRoleAsync(await OpenAsync());
        var roleId = page.SelectedRole!.Data.RoleId;

        await page.DeleteCommand.ExecuteAsync(null);

        Assert.DoesNotContain(page.Roles, r => r.Data.RoleId == roleId);
        Assert.DoesNotContain(await _admin.ListRolesAsync(), r => r.RoleId == roleId);
    }
}
