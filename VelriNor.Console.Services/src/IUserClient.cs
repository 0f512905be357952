/*
 * Contract for listing and creating users, reading a role's permissions and toggling them one code
 * at a time. It also reads the current user and changes that user's own password.
 */
namespace VelriNor.Console.Services;

public interface IUserClient
{
    Task<IReadOnlyList<UserRowData>> ListUsersAsync(CancellationToken ct = default);
    Task<IReadOnlyList<RoleData>> ListRolesAsync(CancellationToken ct = default);
    Task CreateUserAsync(string email, string displayName, string password, string roleId, CancellationToken ct = default);
    Task<IReadOnlyList<PermissionData>> ListPermissionsAsync(string roleId, CancellationToken ct = default);
    /// <summary>
    /// Each call grants or revokes a single permission code on one role.
    /// </summary>
    Task SetRolePermissionAsync(string roleId, string permissionCode, bool granted, CancellationToken ct = default);
    Task<CurrentUserData> GetCurrentUserAsync(CancellationToken ct = default);
    Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default);
}
