namespace VelriNor.Server.Application.Users;

/// <summary>
/// A role of the tenant with the permission codes it grants. <see cref="IsBuiltin"/> marks the
/// built-in Administrator role: it always has every permission and can't be renamed, edited or deleted.
/// </summary>
public record AdminRole(Guid Id, string Name, string Description, bool IsBuiltin, IReadOnlyList<string> PermissionCodes);

/// <summary>A role and how many users of the tenant hold it.</summary>
public record AdminRoleSummary(AdminRole Role, int UserCount);

/// <summary>A created user; <see cref="TemporaryPassword"/> is set only when the server generated the password.</summary>
public record CreatedUser(Guid UserId, string? TemporaryPassword);
