using VelriNor.Server.Application.Users;
using VelriNor.Shared.Security;
using static VelriNor.Tests.Application.LicensingRulesTests;

namespace VelriNor.Tests.Application;

/// <summary>The rules <see cref="UserAdministrationService"/> holds over its store.</summary>
public class UserAdministrationTests
{
    /// <summary>
    /// Two tenants, so every lookup can be checked against the tenant as well as the id.
    /// </summary>
    private static readonly Guid Tenant = Guid.NewGuid();
    private static readonly Guid OtherTenant = Guid.NewGuid();
    private static readonly Guid Actor = Guid.NewGuid();

    private readonly FakeUserAdminStore _store = new();
    private readonly RecordingAudit _audit = new();
    private readonly UserAdministrationService _service;
    private readonly Guid _adminRole, _techRole, _foreignRole, _admin, _tech, _foreignUser;

    public UserAdministrationTests()
    {
        // The prefix hasher makes a stored hash readable as "hash:" plus the password, so tests
        // can see which password was stored.
        _service = new UserAdministrationService(_store, new PrefixHasher(), _audit);
        // Only the built-in Administrator role holds "users.manage".
        _adminRole = _store.AddRole(Tenant, "Administrator", builtin: true, ["users.manage", "computers.view"]);
        _techRole = _store.AddRole(Tenant, "Technician", builtin: false, ["computers.view"]);
        // The other tenant's role has the same name, so a match by name alone would cross tenants.
        _foreignRole = _store.AddRole(OtherTenant, "Technician", builtin: false, ["computers.view"]);
        _admin = _store.AddUser(Tenant, "admin@acme.test", _adminRole);
        _tech = _store.AddUser(Tenant, "tech@acme.test", _techRole);
        _foreignUser = _store.AddUser(OtherTenant, "admin@other.test", _foreignRole);
    }

    /// <summary>
    /// Each label maps to one service call; user operations ignore roleId and role operations
    /// ignore userId.
    /// </summary>
    private Task Run(string operation, Guid userId, Guid roleId) => operation switch
    {
        "update user" => _service.UpdateUserAsync(Tenant, Actor, userId, "x@acme.test", "X", null),
        "user role" => _service.UpdateUserRoleAsync(Tenant, Actor, userId, roleId),
        "deactivate" => _service.SetUserActiveAsync(Tenant, Actor, userId, false),
        "reset password" => _service.ResetUserPasswordAsync(Tenant, Actor, userId),
        "delete user" => _service.DeleteUserAsync(Tenant, Actor, userId),
        "create user" => _service.CreateUserAsync(Tenant, Actor, "new@acme.test", "New", null, true, roleId, false),
        "update role" => _service.UpdateRoleAsync(Tenant, Actor, roleId, "Renamed", ""),
        "role permissions" => _service.SetRolePermissionsAsync(Tenant, Actor, roleId, ["computers.view"]),
        "role permission" => _service.SetRolePermissionAsync(Tenant, Actor, roleId, "alerts.manage", true),
        "duplicate role" => _service.DuplicateRoleAsync(Tenant, Actor, roleId, null),
        "delete role" => _service.DeleteRoleAsync(Tenant, Actor, roleId),
        _ => throw new ArgumentException(operation),
    };

    private static async Task<UserAdminError> ErrorOf(Func<Task> action) => (await Assert.ThrowsAsync<UserAdminException>(action)).Error;

    [Theory]
    [InlineData("update user", true)]
    [InlineData("user role", true)]
    [InlineData("deactivate", true)]
    [InlineData("reset password", true)]
    [InlineData("delete user", true)]
    [InlineData("user role", false)]
    [InlineData("create user", false)]
    [InlineData("update role", false)]
    [InlineData("role permissions", false)]
    [InlineData("duplicate role", false)]
    [InlineData("delete role", false)]
    public async Task Users_and_roles_of_another_tenant_are_not_found(string operation, bool foreignUser)
    {
        // The snapshot covers every user and role in both tenants, so any write at all fails the
        // comparison.
        var before = _store.Snapshot();

        // With foreignUser the target user belongs to the other tenant; otherwise the local user
        // is paired with the other tenant's role.
        var error = await ErrorOf(() => Run(operation, foreignUser ? _foreignUser : _tech, foreignUser ? _techRole : _foreignRole));

        // A foreign id is reported as NotFound, with nothing changed and nothing audited.
        Assert.Equal(UserAdminError.NotFound, error);
        Assert.Equal(before, _store.Snapshot());
        Assert.Empty(_audit.Actions);
    }

    [Theory]
    [InlineData("update role")]
    [InlineData("role permissions")]
    [InlineData("role permission")]
    [InlineData("delete role")]
    public async Task The_built_in_role_is_fixed(string operation)
    {
        // Every edit to the built-in role is refused as InvalidArgument, and its permissions stay
        // as seeded.
        var error = await ErrorOf(() => Run(operation, _tech, _adminRole));

        Assert.Equal(UserAdminError.InvalidArgument, error);
        Assert.Equal(new[] { "users.manage", "computers.view" }, _store.Roles[_adminRole].Role.PermissionCodes);
    }

    [Fact]
    public async Task The_built_in_role_can_be_duplicated_into_an_editable_one()
    {
        // A duplicate is named with " (copy)", is not built in, and can therefore lose
        // "users.manage".
        var copy = await _service.DuplicateRoleAsync(Tenant, Actor, _adminRole, null);
        await _service.SetRolePermissionAsync(Tenant, Actor, copy, "users.manage", false);

        Assert.Equal(("Administrator (copy)", false), (_store.Roles[copy].Role.Name, _store.Roles[copy].Role.IsBuiltin));
        Assert.Equal(new[] { "computers.view" }, _store.Roles[copy].Role.PermissionCodes);
    }

    [Theory]
    [InlineData("user role")]
    [InlineData("deactivate")]
    [InlineData("delete user")]
    public async Task The_last_active_administrator_can_not_be_removed(string operation)
    {
        // _admin is the only active administrator, so moving, deactivating or deleting them is
        // refused.
        Assert.Equal(UserAdminError.FailedPrecondition, await ErrorOf(() => Run(operation, _admin, _techRole)));

        // An inactive administrator does not count; an active one does.
        var second = _store.AddUser(Tenant, "second@acme.test", _adminRole);
        await _service.SetUserActiveAsync(Tenant, Actor, second, false);
        Assert.Equal(UserAdminError.FailedPrecondition, await ErrorOf(() => Run(operation, _admin, _techRole)));

        await _service.SetUserActiveAsync(Tenant, Actor, second, true);
        // Once a second active administrator exists, the same operation succeeds.
        await Run(operation, _admin, _techRole);
        Assert.Contains(_store.Users.Values, u => u.TenantId == Tenant && u.User.IsActive && u.User.RoleIds.Contains(_adminRole));
    }

    [Fact]
    public async Task Logins_are_unique_regardless_of_case_but_a_user_keeps_their_own()
    {
        // The fake store compares without case but does not trim, so this padded login matches
        // only because the service trims it first.
        Assert.Equal(UserAdminError.AlreadyExists, await ErrorOf(() =>
            _service.CreateUserAsync(Tenant, Actor, " TECH@Acme.test ", "Dup", "long-enough-1", false, _techRole, false)));
        Assert.Equal(UserAdminError.AlreadyExists, await ErrorOf(() =>
            _service.UpdateUserAsync(Tenant, Actor, _admin, "Tech@acme.test", "Admin", null)));

        // The user's own id is excluded from the check, so changing the case of one's own login is
        // allowed and stored as given.
        await _service.UpdateUserAsync(Tenant, Actor, _tech, "TECH@acme.test", "Tech", null);
        Assert.Equal("TECH@acme.test", _store.Users[_tech].User.Email);
    }

    /// <summary>
    /// Nine characters are refused and ten accepted; an empty password is refused when none is
    /// generated.
    /// </summary>
    [Theory]
    [InlineData("123456789", false)]
    [InlineData("1234567890", true)]
    [InlineData("", false)]
    public async Task A_chosen_password_needs_the_change_password_minimum(string password, bool accepted)
    {
        Task Create() => _service.CreateUserAsync(Tenant, Actor, "pw@acme.test", "Pw", password, false, _techRole, false);

        if (accepted)
        {
            await Create();
            var created = _store.Users.Values.Single(u => u.User.Email == "pw@acme.test");
            Assert.Equal("hash:" + password, created.PasswordHash);
            // A password the admin chose does not have to be changed.
            Assert.False(created.User.MustChangePassword);
        }
        else
        {
            Assert.Equal(UserAdminError.InvalidArgument, await ErrorOf(Create));
        }
    }

    [Fact]
    public async Task A_generated_password_is_returned_once_and_must_be_changed()
    {
        // With generation on, the supplied password is ignored.
        var created = await _service.CreateUserAsync(Tenant, Actor, "gen@acme.test", "Gen", "ignored-password", true, _techRole, false);
        var reset = await _service.ResetUserPasswordAsync(Tenant, Actor, _tech);

        foreach (var (userId, temporary) in new[] { (created.UserId, created.TemporaryPassword!), (_tech, reset) })
        {
            Assert.True(temporary.Length >= UserAdministrationService.TemporaryPasswordLength);
            Assert.Equal("hash:" + temporary, _store.Users[userId].PasswordHash);
            Assert.True(_store.Users[userId].User.MustChangePassword);
        }
        // Each generation yields a different password.
        Assert.NotEqual(created.TemporaryPassword, reset);
        // No temporary password is returned when the admin chose one.
        Assert.Null((await _service.CreateUserAsync(Tenant, Actor, "own@acme.test", "Own", "chosen-password", false, _techRole, false)).TemporaryPassword);
    }

    [Theory]
    [InlineData("deactivate", true, "user.deactivate")]
    [InlineData("reset password", true, "user.password_reset")]
    [InlineData("delete user", true, "user.delete")]
    [InlineData("user role", false, "user.role")]
    [InlineData("update user", false, "user.update")]
    public async Task Sessions_end_on_deactivate_reset_and_delete_and_every_change_is_audited(string operation, bool revokes, string action)
    {
        // A bystander administrator confirms that only the target's sessions are revoked.
        var extraAdmin = _store.AddUser(Tenant, "boss@acme.test", _adminRole);
        // For "user role" this moves _tech into the administrator role; the other operations
        // ignore the role.
        await Run(operation, _tech, _adminRole);

        Assert.Equal(revokes, _store.Revoked.Contains(_tech));
        Assert.DoesNotContain(extraAdmin, _store.Revoked);
        // Exactly one audit entry, holding tenant, actor, action code and target user.
        Assert.Equal((Tenant, (Guid?)Actor, action, (Guid?)_tech), Assert.Single(_audit.Entries));
    }

    [Fact]
    public async Task A_role_in_use_can_not_be_deleted_and_unknown_permissions_are_refused()
    {
        // _tech still holds this role.
        Assert.Equal(UserAdminError.FailedPrecondition, await ErrorOf(() => _service.DeleteRoleAsync(Tenant, Actor, _techRole)));
        // One unknown code rejects the whole role.
        Assert.Equal(UserAdminError.InvalidArgument, await ErrorOf(() =>
            _service.CreateRoleAsync(Tenant, Actor, "Odd", "", ["computers.view", "root.everything"])));

        // Repeated codes are stored once.
        var unused = await _service.CreateRoleAsync(Tenant, Actor, "Viewer", "", ["computers.view", "computers.view"]);
        Assert.Equal(new[] { "computers.view" }, _store.Roles[unused].Role.PermissionCodes);
        var listed = (await _service.ListRolesAsync(Tenant)).Single(r => r.Role.Id == _techRole);
        // UserCount is the number of users holding the role.
        Assert.Equal(1, listed.UserCount);

        await _service.DeleteRoleAsync(Tenant, Actor, unused);
        Assert.DoesNotContain(unused, _store.Roles.Keys);
    }

    // ---- In-memory store (the real one is the infrastructure's UserAdminStore) ------------------

    private sealed class PrefixHasher : IPasswordHasher
    {
        public string Hash(string password) => "hash:" + password;
        public bool Verify(string password, string encodedHash) => encodedHash == Hash(password);
    }

    private sealed class FakeUserAdminStore : IUserAdminStore
    {
        public Dictionary<Guid, (Guid TenantId, AdminRole Role)> Roles { get; } = [];
        public Dictionary<Guid, (Guid TenantId, AdminUser User, string PasswordHash)> Users { get; } = [];
        public HashSet<Guid> Revoked { get; } = [];

        public string Snapshot() => string.Join(";", Users.Values.Select(u => $"{u.User}|{u.PasswordHash}")) + "#" +
                                    string.Join(";", Roles.Values.Select(r => $"{r.Role.Name}:{string.Join(",", r.Role.PermissionCodes)}"));

        public Guid AddRole(Guid tenantId, string name, bool builtin, IReadOnlyList<string> codes)
        {
            var id = Guid.NewGuid();
            Roles[id] = (tenantId, new AdminRole(id, name, string.Empty, builtin, codes));
            return id;
        }

        public Guid AddUser(Guid tenantId, string email, Guid roleId)
        {
            var id = Guid.NewGuid();
            // Seeded users are active, use the email as display name, and are not forced to change
            // their password.
            Users[id] = (tenantId, new AdminUser(id, email, email, true, [roleId], null, false), "hash:initial");
            return id;
        }

        private void Change(Guid userId, Func<AdminUser, AdminUser> change, string? hash = null)
        {
            var (tenant, user, oldHash) = Users[userId];
            Users[userId] = (tenant, change(user), hash ?? oldHash);
        }

        private void ChangeRole(Guid roleId, Func<AdminRole, AdminRole> change) => Roles[roleId] = (Roles[roleId].TenantId, change(Roles[roleId].Role));

        public Task<IReadOnlyList<AdminRole>> ListRolesAsync(Guid tenantId, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<AdminRole>>(Roles.Values.Where(r => r.TenantId == tenantId).Select(r => r.Role).ToList());

        public Task<IReadOnlyList<AdminUser>> ListUsersAsync(Guid tenantId, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<AdminUser>>(Users.Values.Where(u => u.TenantId == tenantId).Select(u => u.User).ToList());

        /// <summary>
        /// Checked across all tenants, without case and without trimming; exceptUserId lets a user
        /// keep their own login.
        /// </summary>
        public Task<bool> EmailInUseAsync(string email, Guid? exceptUserId, CancellationToken ct = default)
            => Task.FromResult(Users.Values.Any(u => u.User.Id != exceptUserId && string.Equals(u.User.Email, email, StringComparison.OrdinalIgnoreCase)));

        public Task<Guid> CreateRoleAsync(Guid tenantId, string name, string description, IReadOnlyCollection<string> permissionCodes, CancellationToken ct = default)
            => Task.FromResult(AddRole(tenantId, name, false, permissionCodes.ToList()));

        public Task UpdateRoleAsync(Guid roleId, string name, string description, CancellationToken ct = default)
        { ChangeRole(roleId, r => r with { Name = name, Description = description }); return Task.CompletedTask; }

        public Task SetRolePermissionsAsync(Guid roleId, IReadOnlyCollection<string> permissionCodes, CancellationToken ct = default)
        { ChangeRole(roleId, r => r with { PermissionCodes = permissionCodes.ToList() }); return Task.CompletedTask; }

        public Task DeleteRoleAsync(Guid roleId, CancellationToken ct = default) { Roles.Remove(roleId); return Task.CompletedTask; }

        public Task<Guid> CreateUserAsync(Guid tenantId, string email, string displayName, string passwordHash, Guid roleId, bool mustChangePassword, CancellationToken ct = default)
        {
            var id = Guid.NewGuid();
            Users[id] = (tenantId, new AdminUser(id, email, displayName, true, [roleId], null, mustChangePassword), passwordHash);
            return Task.FromResult(id);
        }

        public Task UpdateUserAsync(Guid userId, string email, string displayName, CancellationToken ct = default)
        { Change(userId, u => u with { Email = email, DisplayName = displayName }); return Task.CompletedTask; }

        /// <summary>
        /// A user ends up with exactly one role.
        /// </summary>
        public Task SetUserRoleAsync(Guid userId, Guid roleId, CancellationToken ct = default)
        { Change(userId, u => u with { RoleIds = [roleId] }); return Task.CompletedTask; }

        public Task SetUserActiveAsync(Guid userId, bool isActive, CancellationToken ct = default)
        { Change(userId, u => u with { IsActive = isActive }); return Task.CompletedTask; }

        /// <summary>
        /// The new hash and the must-change flag are written together.
        /// </summary>
        public Task SetPasswordAsync(Guid userId, string passwordHash, bool mustChangePassword, CancellationToken ct = default)
        { Change(userId, u => u with { MustChangePassword = mustChangePassword }, passwordHash); return Task.CompletedTask; }

        public Task DeleteUserAsync(Guid userId, CancellationToken ct = default) { Users.Remove(userId); return Task.CompletedTask; }

        public Task RevokeAllRefreshTokensAsync(Guid userId, CancellationToken ct = default) { Revoked.Add(userId); return Task.CompletedTask; }
    }
}
