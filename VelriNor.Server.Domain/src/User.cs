namespace VelriNor.Server.Domain;

/// <summary>
/// A console / web-portal account, scoped to a tenant. Roles go through the
/// <see cref="UserRole"/> join.
/// </summary>
public class User
{
    public Guid Id { get; private set; } = Guid.NewGuid();
    public required Guid TenantId { get; set; }
    public required string Email { get; set; }
    public required string DisplayName { get; set; }
    public required string PasswordHash { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>Set when an administrator created or reset the password; the next sign-in must choose a new one.</summary>
    public bool MustChangePassword { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
}
