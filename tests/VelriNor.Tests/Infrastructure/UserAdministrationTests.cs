using Microsoft.Extensions.DependencyInjection;
using VelriNor.Server.Application.Auth;
using VelriNor.Server.Application.Users;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Infrastructure;

/// <summary>User and role administration through the service the host registers, stored in PostgreSQL.</summary>
public class UserAdministrationTests(PostgresDatabase database) : IClassFixture<PostgresDatabase>
{
    private static readonly Guid Tenant = PostgresDatabase.TenantId;
    private static readonly Guid Actor = Guid.NewGuid();

    /// <summary>
    /// Resolves the service from a fresh container scope for each call.
    /// </summary>
    private Task<T> Admin<T>(Func<UserAdministrationService, Task<T>> action) => database.With(action);

    [Fact]
    public async Task Role_and_user_are_created_and_their_permissions_reach_the_token()
    {
        // The role starts with one permission. A second is switched on afterwards.
        var roleId = await Admin(s => s.CreateRoleAsync(Tenant, Actor, "Helpdesk", "First line", [PermissionCodes.ComputersView]));
        await Admin(async s => { await s.SetRolePermissionAsync(Tenant, Actor, roleId, PermissionCodes.AlertsManage, true); return 0; });
        // With no password given, the result carries a temporary password, and signing in with it
        // requires a change.
        var created = await Admin(s => s.CreateUserAsync(Tenant, Actor, "Helper@Portal.example", "Helper", null, true, roleId, false));

        var role = Assert.Single(await Admin(s => s.ListRolesAsync(Tenant)), r => r.Role.Id == roleId);
        Assert.Equal((1, false), (role.UserCount, role.Role.IsBuiltin));
        Assert.Equal([PermissionCodes.AlertsManage, PermissionCodes.ComputersView], role.Role.PermissionCodes.Order());
        // An email that differs only in case is a duplicate.
        var duplicate = await Assert.ThrowsAsync<UserAdminException>(() =>
            Admin(s => s.CreateUserAsync(Tenant, Actor, "helper@portal.EXAMPLE", "Other", "long-enough-password", false, roleId, false)));
        Assert.Equal(UserAdminError.AlreadyExists, duplicate.Error);

        var login = await database.Send(new LoginCommand("helper@portal.example", created.TemporaryPassword!, "10.1.0.1"));
        Assert.True(login.MustChangePassword);
        var jwt = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(login.AccessToken);
        // The token carries exactly the role's two permissions, sorted for the comparison.
        Assert.Equal([PermissionCodes.AlertsManage, PermissionCodes.ComputersView], jwt.Claims.Where(c => c.Type == "permission").Select(c => c.Value).Order());
    }

    [Fact]
    public async Task Deactivating_ends_sessions_and_the_last_admin_stays()
    {
        var users = await Admin(s => s.ListUsersAsync(Tenant));
        var admin = Assert.Single(users, u => u.Email == PostgresDatabase.AdminEmail);
        // Deleting the only admin is refused with FailedPrecondition.
        var last = await Assert.ThrowsAsync<UserAdminException>(() => Admin(async s => { await s.DeleteUserAsync(Tenant, Actor, admin.Id); return 0; }));
        Assert.Equal(UserAdminError.FailedPrecondition, last.Error);

        var created = await Admin(s => s.CreateUserAsync(Tenant, Actor, "leaver@portal.example", "Leaver", "leaver-password-1", false, admin.RoleIds[0], false));
        var session = await database.Send(new LoginCommand("leaver@portal.example", "leaver-password-1", "10.1.0.2"));
        // Deactivation ends existing sessions: the refresh token and a new sign-in are both
        // refused.
        await Admin(async s => { await s.SetUserActiveAsync(Tenant, Actor, created.UserId, false); return 0; });

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => database.Send(new RefreshAccessTokenCommand(session.RefreshToken)));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => database.Send(new LoginCommand("leaver@portal.example", "leaver-password-1", "10.1.0.2")));
        // A user who is not the last admin can be deleted.
        await Admin(async s => { await s.DeleteUserAsync(Tenant, Actor, created.UserId); return 0; });
        Assert.DoesNotContain(await Admin(s => s.ListUsersAsync(Tenant)), u => u.Id == created.UserId);
    }
}
