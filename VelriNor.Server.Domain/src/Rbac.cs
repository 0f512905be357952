namespace VelriNor.Server.Domain;

/// <summary>A grantable permission.</summary>
public class Permission
{
    public Guid Id { get; private set; } = Guid.NewGuid();
    /// <summary>
    /// Roles reach a permission by Id through RolePermission, not by Code.
    /// </summary>
    public required string Code { get; set; }
}

/// <summary>A named bundle of <see cref="Permission"/>s, scoped to a tenant.</summary>
public class Role
{
    public Guid Id { get; private set; } = Guid.NewGuid();
    public required Guid TenantId { get; set; }
    public required string Name { get; set; }
    public string Description { get; set; } = string.Empty;

    /// <summary>True for the seeded baseline roles.</summary>
    public bool IsSystem { get; set; }

    /// <summary>
    /// Starts empty; holds join rows, so permission codes need a lookup by PermissionId.
    /// </summary>
    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
}

/// <summary>Composite-keyed join row: Role ↔ Permission.</summary>
public class RolePermission
{
    public Guid RoleId { get; set; }
    public Guid PermissionId { get; set; }
}

/// <summary>Composite-keyed join row: User ↔ Role.</summary>
public class UserRole
{
    public Guid UserId { get; set; }
    public Guid RoleId { get; set; }
}
