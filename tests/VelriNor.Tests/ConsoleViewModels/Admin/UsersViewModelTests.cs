using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Pages;
using VelriNor.Tests.ConsoleServices;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.ConsoleViewModels.Admin;

/// <summary>The Users page's jobs against the server behind the licence gate (<see cref="ConsoleServerHost"/>).</summary>
[Collection(ConsoleServerCollection.Name)]
public class UsersViewModelTests(ConsoleServerHost server)
{
    private UserAdminClient _admin = null!;

    /// <summary>The page as the shell opens it, with a role of its own for the users these tests add.</summary>
    private async Task<(UsersViewModel Page, RoleData Role)> OpenAsync()
    {
        var console = await server.Connect().SignedInAsync();
        _admin = new UserAdminClient(console.Channel);
        var roleId = await _admin.CreateRoleAsync("Users test " + Guid.NewGuid().ToString("N")[..8], "", []);
        var page = new UsersViewModel(_admin, new UserClient(console.Channel, console.Session));
        await page.OnNavigatedToAsync(null);
        return (page, page.Roles.Single(r => r.RoleId == roleId));
    }

    private static string NewEmail() => $"user-{Guid.NewGuid():N}"[..17] + "@example.test";

    private static async Task<UserRowViewModel> AddAsync(UsersViewModel page, RoleData role, string? password = null)
    {
        var email = NewEmail();
        var result = await page.AddUserAsync(new UserForm(email, "Test User", role, password));
        Assert.Null(result.Error);
        return page.Rows.Single(r => r.Email == email);
    }

    private async Task<bool> SignsInAsync(string email, string password)
        => (await server.Connect().Auth.LoginAsync(email, password)).Success;

    [Fact]
    public async Task The_page_lists_the_accounts_and_marks_your_own()
    {
        var (page, _) = await OpenAsync();

        var self = page.Rows.Single(r => r.Email == PostgresDatabase.AdminEmail);
        Assert.Equal("You", self.Badge);
        Assert.False(self.CanManage);
        Assert.Equal(self.Data.RoleId, self.SelectedRole?.RoleId);
        Assert.Null(page.StatusText);
    }

    [Theory]
    [InlineData(null)]                  // generated: shown once, and it signs in
    [InlineData("Given-Passw0rd-1")]    // given by the operator
    public async Task Adding_a_user_gives_a_password_that_signs_in(string? given)
    {
        var (page, role) = await OpenAsync();
        var email = NewEmail();

        var result = await page.AddUserAsync(new UserForm(email, "New Person", role, given));

        Assert.Null(result.Error);
        var row = page.Rows.Single(r => r.Email == email);
        Assert.Equal(given is null ? "Temporary password" : null, row.Badge);
        Assert.Equal(given is null, result.TemporaryPassword is not null);
        Assert.True(await SignsInAsync(email, given ?? result.TemporaryPassword!));
    }

    [Theory]
    [InlineData(" ", null, "Enter an email address.")]
    [InlineData("short@example.test", "short", "The password must be at least 10 characters.")]
    public async Task A_form_the_rules_refuse_keeps_the_dialog_open_and_adds_nobody(string email, string? password, string error)
    {
        var (page, role) = await OpenAsync();
        var count = page.Rows.Count;

        var result = await page.AddUserAsync(new UserForm(email, "Someone", role, password));

        Assert.Equal(error, result.Error);
        Assert.Null(result.TemporaryPassword);
        Assert.Equal(count, (await _admin.ListUsersAsync()).Count);
    }

    [Fact]
    public async Task Editing_saves_the_name_and_email()
    {
        var (page, role) = await OpenAsync();
        var row = await AddAsync(page, role);
        var email = NewEmail();

        var result = await page.EditUserAsync(row, new UserForm(email, "Renamed Person", role, null));

        Assert.Null(result.Error);
        Assert.Equal("Renamed Person", page.Rows.Single(r => r.Email == email).DisplayName);
    }

    [Fact]
    public async Task Picking_another_role_in_a_row_changes_the_users_role()
    {
        var (page, role) = await OpenAsync();
        var row = await AddAsync(page, role);
        var admins = page.Roles.Single(r => r.Name == "Admins");

        row.SelectedRole = admins;

        await Until(() => page.Rows.Single(r => r.Email == row.Email).Data.RoleId == admins.RoleId);
    }

    [Fact]
    public async Task A_role_change_the_server_refuses_puts_the_picker_back()
    {
        var (page, role) = await OpenAsync();
        var row = await AddAsync(page, role);
        await _admin.DeleteUserAsync(row.Data.UserId);

        row.SelectedRole = page.Roles.Single(r => r.Name == "Admins");

        await Until(() => page.StatusText?.StartsWith("Could not change the role") == true);
        Assert.Equal(role, row.SelectedRole);
    }

    [Fact]
    public async Task Deactivating_and_reactivating()
    {
        var (page, role) = await OpenAsync();
        var row = await AddAsync(page, role, "Given-Passw0rd-1");

        await page.SetActiveAsync(row, false);
        Assert.Equal("Deactivated", page.Rows.Single(r => r.Email == row.Email).StatusLabel);
        Assert.False(await SignsInAsync(row.Email, "Given-Passw0rd-1"));

        await page.SetActiveAsync(page.Rows.Single(r => r.Email == row.Email), true);
        Assert.True(page.Rows.Single(r => r.Email == row.Email).IsActive);
    }

    [Fact]
    public async Task Resetting_a_password_gives_a_temporary_one_that_signs_in()
    {
        var (page, role) = await OpenAsync();
        var row = await AddAsync(page, role, "Given-Passw0rd-1");

        var temporary = await page.ResetPasswordAsync(row);

        Assert.NotNull(temporary);
        Assert.False(await SignsInAsync(row.Email, "Given-Passw0rd-1"));
        Assert.True(await SignsInAsync(row.Email, temporary));
    }

    [Fact]
    public async Task Deleting_removes_the_user()
    {
        var (page, role) = await OpenAsync();
        var row = await AddAsync(page, role);

        await page.DeleteAsync(row);

        Assert.DoesNotContain(page.Rows, r => r.Email == row.Email);
        Assert.DoesNotContain(await _admin.ListUsersAsync(), u => u.Email == row.Email);
    }

    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }
}
