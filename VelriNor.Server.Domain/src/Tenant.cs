/*
 * Names a tenant. Id is settable, CreatedAt is fixed at construction, and DefaultRolesSeededAt
 * starts null.
 */
namespace VelriNor.Server.Domain;

public class Tenant
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public required string Name { get; set; }

    public DateTimeOffset? DefaultRolesSeededAt { get; set; }

    public string? LicenseKey { get; set; }
    public DateTimeOffset CreatedAt { get; private set; } = DateTimeOffset.UtcNow;
}
