namespace VelriNor.Server.Application.Auth;

using VelriNor.Server.Domain;

/// <summary>
/// Reads users and their permission codes, and manages the refresh tokens this server issues —
/// issuing, looking up by hash, and revoking one or all of a user's tokens.
/// </summary>
public interface IUserRepository
{
    Task<User?> FindByEmailAsync(string email, CancellationToken ct = default);

    Task<User?> FindByIdAsync(Guid id, CancellationToken ct = default);

    Task<IReadOnlyList<string>> GetPermissionCodesAsync(Guid userId, CancellationToken ct = default);

    Task AddRefreshTokenAsync(RefreshToken token, CancellationToken ct = default);

    /// <summary>
    /// Looks up by hash, so callers hash the presented token before calling.
    /// </summary>
    Task<RefreshToken?> FindRefreshTokenByHashAsync(string tokenHash, CancellationToken ct = default);

    Task<bool> TryRevokeRefreshTokenAsync(Guid id, CancellationToken ct = default);

    Task RevokeAllRefreshTokensAsync(Guid userId, CancellationToken ct = default);

    /// <summary>Persists any changes tracked by this repository.</summary>
    Task SaveChangesAsync(CancellationToken ct = default);

    // Admin use cases (tenant-scoped).
    Task<IReadOnlyList<UserSummaryDto>> ListAsync(Guid tenantId, CancellationToken ct = default);
    Task<IReadOnlyList<RoleSummaryDto>> ListRolesAsync(Guid tenantId, CancellationToken ct = default);
    /// <summary>
    /// CreateAsync takes a bare role id with no tenant check in its signature; confirm ownership
    /// with this first.
    /// </summary>
    Task<bool> RoleBelongsToTenantAsync(Guid roleId, Guid tenantId, CancellationToken ct = default);
    /// <summary>
    /// Takes a password hash, so callers hash the password before calling.
    /// </summary>
    Task<Guid> CreateAsync(Guid tenantId, string email, string displayName, string passwordHash, Guid roleId, CancellationToken ct = default);
    /// <summary>
    /// Takes no tenant id: the permission code list is the same for every tenant.
    /// </summary>
    Task<IReadOnlyList<string>> ListAllPermissionCodesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<string>> ListRolePermissionCodesAsync(Guid roleId, CancellationToken ct = default);
    /// <summary>
    /// roleId carries no tenant here either; confirm it with RoleBelongsToTenantAsync first.
    /// </summary>
    Task SetRolePermissionAsync(Guid roleId, string permissionCode, bool granted, CancellationToken ct = default);
}
