/*
 * Exposes user, role and permission administration over gRPC by wrapping the generated UserService
 * client. Each method builds a request message, sends it through a client built from the channel
 * provider's call invoker, and maps the reply into plain records or returns an id or temporary
 * password. The class holds no state besides the provider, so calls are independent and need no
 * set order. The records at the end carry user, role, permission and current-user data as plain
 * values.
 */
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Console.Services;

public class UserAdminClient(IServerChannelProvider channelProvider) : IUserAdminClient
{
    /// <summary>
    /// A new generated client is built on every call from whatever call invoker the provider
    /// returns at that moment, so no client instance is cached in this class.
    /// </summary>
    private VelriNor.Shared.Contracts.Grpc.UserService.UserServiceClient Client() =>
        new(channelProvider.GetCallInvoker());

    public async Task<IReadOnlyList<ManagedUserData>> ListUsersAsync(CancellationToken ct = default)
    {
        var resp = await Client().ListUsersAsync(new ListUsersRequest(), cancellationToken: ct);
        // Only the first role name is kept, or an empty string when the user has none. A
        // LastLoginUnixMs of zero or less becomes null; a positive value is read as milliseconds
        // since the Unix epoch.
        return resp.Users.Select(u => new ManagedUserData(
            u.UserId, u.Email, u.DisplayName, u.IsActive, u.RoleId,
            u.RoleNames.FirstOrDefault() ?? string.Empty,
            u.LastLoginUnixMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(u.LastLoginUnixMs) : null,
            u.MustChangePassword
        )).ToList();
    }

    public async Task<IReadOnlyList<RoleDetailData>> ListRolesAsync(CancellationToken ct = default)
    {
        var resp = await Client().ListRolesAsync(new ListRolesRequest(), cancellationToken: ct);
        // PermissionCodes is copied into a new list so the record does not keep a reference to the
        // protobuf repeated field.
        return resp.Roles.Select(r => new RoleDetailData(
            r.RoleId, r.Name, r.Description, r.IsBuiltin, r.UserCount,
            r.PermissionCodes.ToList()
        )).ToList();
    }

    public async Task<IReadOnlyList<PermissionInfoData>> ListPermissionCatalogAsync(CancellationToken ct = default)
    {
        var resp = await Client().ListPermissionCatalogAsync(new ListPermissionCatalogRequest(), cancellationToken: ct);
        return resp.Permissions.Select(p => new PermissionInfoData(p.Code, p.Group, p.DisplayName, p.Description)).ToList();
    }

    public async Task<string> CreateRoleAsync(string name, string description, IEnumerable<string> permissionCodes, CancellationToken ct = default)
    {
        var req = new CreateRoleRequest { Name = name, Description = description };
        // Protobuf repeated fields are read-only properties, so the codes are added after
        // construction rather than set in the initializer.
        req.PermissionCodes.AddRange(permissionCodes);
        return (await Client().CreateRoleAsync(req, cancellationToken: ct)).RoleId;
    }

    public async Task UpdateRoleAsync(string roleId, string name, string description, CancellationToken ct = default)
        => await Client().UpdateRoleAsync(new UpdateRoleRequest { RoleId = roleId, Name = name, Description = description }, cancellationToken: ct);

    /// <summary>
    /// The server creates the copy and this returns only the new role's id.
    /// </summary>
    public async Task<string> DuplicateRoleAsync(string roleId, CancellationToken ct = default)
        => (await Client().DuplicateRoleAsync(new DuplicateRoleRequest { RoleId = roleId }, cancellationToken: ct)).RoleId;

    public async Task DeleteRoleAsync(string roleId, CancellationToken ct = default)
        => await Client().DeleteRoleAsync(new DeleteRoleRequest { RoleId = roleId }, cancellationToken: ct);

    public async Task SetRolePermissionsAsync(string roleId, IEnumerable<string> permissionCodes, CancellationToken ct = default)
    {
        var req = new SetRolePermissionsRequest { RoleId = roleId };
        // All codes go in one request; an empty sequence sends an empty list.
        req.PermissionCodes.AddRange(permissionCodes);
        await Client().SetRolePermissionsAsync(req, cancellationToken: ct);
    }

    public async Task<string?> CreateUserAsync(string email, string displayName, string? password, string roleId, CancellationToken ct = default)
    {
        // A null password sends an empty Password with GeneratePassword set to true. Any non-null
        // value, even an empty string, sends GeneratePassword as false.
        var resp = await Client().CreateUserAsync(new CreateUserRequest
        {
            Email = email,
            DisplayName = displayName,
            Password = password ?? string.Empty,
            RoleId = roleId,
            GeneratePassword = password == null
        }, cancellationToken: ct);
        // An empty TemporaryPassword is returned as null, so callers get a password only when the
        // server produced one.
        return string.IsNullOrEmpty(resp.TemporaryPassword) ? null : resp.TemporaryPassword;
    }

    public async Task UpdateUserAsync(string userId, string email, string displayName, string roleId, CancellationToken ct = default)
        => await Client().UpdateUserAsync(new UpdateUserRequest { UserId = userId, Email = email, DisplayName = displayName, RoleId = roleId }, cancellationToken: ct);

    public async Task UpdateUserRoleAsync(string userId, string roleId, CancellationToken ct = default)
        => await Client().UpdateUserRoleAsync(new UpdateUserRoleRequest { UserId = userId, RoleId = roleId }, cancellationToken: ct);

    public async Task SetUserActiveAsync(string userId, bool active, CancellationToken ct = default)
        => await Client().SetUserActiveAsync(new SetUserActiveRequest { UserId = userId, Active = active }, cancellationToken: ct);

    /// <summary>
    /// The reply's TemporaryPassword is returned unchanged, without the empty-to-null step
    /// CreateUserAsync applies.
    /// </summary>
    public async Task<string?> ResetUserPasswordAsync(string userId, CancellationToken ct = default)
        => (await Client().ResetUserPasswordAsync(new ResetUserPasswordRequest { UserId = userId }, cancellationToken: ct)).TemporaryPassword;

    public async Task DeleteUserAsync(string userId, CancellationToken ct = default)
        => await Client().DeleteUserAsync(new DeleteUserRequest { UserId = userId }, cancellationToken: ct);
}

/// <summary>
/// Unlike ManagedUserData, this row keeps every role name rather than only the first.
/// </summary>
public record UserRowData(string UserId, string Email, string DisplayName, bool IsActive, IReadOnlyList<string> RoleNames);
public record RoleData(string RoleId, string Name);
public record PermissionData(string Code, bool Granted);
/// <summary>
/// OrganizationName defaults to null, so callers can omit it when constructing the record.
/// </summary>
public record CurrentUserData(string UserId, string Email, string DisplayName, string? ServerVersion, string? OrganizationName = null);
