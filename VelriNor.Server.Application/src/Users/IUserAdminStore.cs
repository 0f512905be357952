namespace VelriNor.Server.Application.Users;

/// <summary>
/// Storage of users and roles for the admin UI – raw mutations with no access
/// checks (admin-web_rules.md's "no business logic in the SPA", kept consistent on the server side
/// too). Every check (the last-Admins-user rule, the built-in-roles rule, the role's/user's
/// existence) lives in the handlers; these only fetch and save.
/// </summary>
public interface IUserAdminStore
{
    /// <summary>
    /// Lists are per tenant; the id-based calls below take no tenant id.
    /// </summary>
    Task<IReadOnlyList<AdminRole>> ListRolesAsync(Guid tenantId, CancellationToken ct = default);

    Task<IReadOnlyList<AdminUser>> ListUsersAsync(Guid tenantId, CancellationToken ct = default);

    /// <summary>True when another user (not <paramref name="exceptUserId"/>) already owns the (case-insensitive) login.</summary>
    Task<bool> EmailInUseAsync(string email, Guid? exceptUserId, CancellationToken ct = default);

    /// <summary>Creates a role with the given permissions; returns its id.</summary>
    Task<Guid> CreateRoleAsync(Guid tenantId, string name, string description, IReadOnlyCollection<string> permissionCodes, CancellationToken ct = default);

    /// <summary>
    /// Changes name and description only; permissions go through SetRolePermissionsAsync.
    /// </summary>
    Task UpdateRoleAsync(Guid roleId, string name, string description, CancellationToken ct = default);

    /// <summary>Replaces the role's permission list with exactly these permissions (codes already validated by the handler).</summary>
    Task SetRolePermissionsAsync(Guid roleId, IReadOnlyCollection<string> permissionCodes, CancellationToken ct = default);

    /// <summary>
    /// The built-in-roles rule and the role's existence are checked by the handler before this; the
    /// store itself only deletes.
    /// </summary>
    Task DeleteRoleAsync(Guid roleId, CancellationToken ct = default);

    /// <summary>Creates a user with an already-hashed password; returns its id.</summary>
    Task<Guid> CreateUserAsync(Guid tenantId, string email, string displayName, string passwordHash, Guid roleId, bool mustChangePassword, CancellationToken ct = default);

    /// <summary>
    /// Call EmailInUseAsync with this user's id as exceptUserId first, so keeping one's own login
    /// isn't reported as taken.
    /// </summary>
    Task UpdateUserAsync(Guid userId, string email, string displayName, CancellationToken ct = default);

    /// <summary>
    /// Changing a role, deactivating or deleting a user can leave no Admins user; the handler
    /// rejects that with FailedPrecondition before calling these.
    /// </summary>
    Task SetUserRoleAsync(Guid userId, Guid roleId, CancellationToken ct = default);

    Task SetUserActiveAsync(Guid userId, bool isActive, CancellationToken ct = default);

    Task SetPasswordAsync(Guid userId, string passwordHash, bool mustChangePassword, CancellationToken ct = default);

    Task DeleteUserAsync(Guid userId, CancellationToken ct = default);

    /// <summary>Revokes every refresh token of a user – ends all their sessions.</summary>
    Task RevokeAllRefreshTokensAsync(Guid userId, CancellationToken ct = default);
}

/// <summary>The failure classes every User/Role LiveSettings handler fails with – the host maps them to gRPC statuses.</summary>
public enum UserAdminError
{
    /// <summary>The user/role doesn't exist → NOT_FOUND.</summary>
    NotFound,

    /// <summary>A built-in role's permissions sheet (Admins) can't be edited → INVALID_ARGUMENT.</summary>
    InvalidArgument,

    /// <summary>The (case-insensitive) login is already taken → ALREADY_EXISTS.</summary>
    AlreadyExists,

    /// <summary>This change would leave the system without an Admins user → FAILED_PRECONDITION.</summary>
    FailedPrecondition,
}
