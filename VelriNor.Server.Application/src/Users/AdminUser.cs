namespace VelriNor.Server.Application.Users;

/// <summary>One row of the admin user list. A user holds one role at a time; <see cref="RoleIds"/> keeps the full set.</summary>
public record AdminUser(
    Guid Id,
    string Email,
    string DisplayName,
    bool IsActive,
    IReadOnlyList<Guid> RoleIds,
    DateTimeOffset? LastLoginAt,
    bool MustChangePassword);
