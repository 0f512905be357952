/*
 * Immutable record carrying one managed user's account, role, last login and password-change
 * state.
 */
namespace VelriNor.Console.Services;

public record ManagedUserData(
    string UserId,
    string Email,
    string DisplayName,
    bool IsActive,
    string RoleId,
    string RoleName,
    DateTimeOffset? LastLoginAt,
    bool MustChangePassword);
