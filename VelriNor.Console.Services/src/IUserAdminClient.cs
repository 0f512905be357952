/*
 * Contract for user and role administration: listing users, roles and the permission catalog, and
 * managing roles with their permission sets. It also covers creating, editing, activating,
 * resetting and deleting users.
 */
namespace VelriNor.Console.Services;

public interface IUserAdminClient
{
    Task<IReadOnlyList<ManagedUserData>> ListUsersAsync(CancellationToken ct = default);
    Task<IReadOnlyList<RoleDetailData>> ListRolesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<PermissionInfoData>> ListPermissionCatalogAsync(CancellationToken ct = default);
    /// <summary>
    /// CreateRoleAsync and DuplicateRoleAsync return a string, while the other role changes return
    /// nothing.
    /// </summary>
    Task<string> CreateRoleAsync(string name, string description, IEnumerable<string> permissionCodes, CancellationToken ct = default);
    Task UpdateRoleAsync(string roleId, string name, string description, CancellationToken ct = default);
    Task<string> DuplicateRoleAsync(string roleId, CancellationToken ct = default);
    Task DeleteRoleAsync(string roleId, CancellationToken ct = default);
    /// <summary>
    /// Takes a whole collection of permission codes in one call, unlike
    /// IUserClient.SetRolePermissionAsync, which sets the grant flag for a single code.
    /// </summary>
    Task SetRolePermissionsAsync(string roleId, IEnumerable<string> permissionCodes, CancellationToken ct = default);
    Task<string?> CreateUserAsync(string email, string displayName, string? password, string roleId, CancellationToken ct = default);
    Task UpdateUserAsync(string userId, string email, string displayName, string roleId, CancellationToken ct = default);
    Task UpdateUserRoleAsync(string userId, string roleId, CancellationToken ct = default);
    /// <summary>
    /// Activation is a flag set here, separate from removing the user with DeleteUserAsync.
    /// </summary>
    Task SetUserActiveAsync(string userId, bool active, CancellationToken ct = default);
    Task<string?> ResetUserPasswordAsync(string userId, CancellationToken ct = default);
    Task DeleteUserAsync(string userId, CancellationToken ct = default);
}
