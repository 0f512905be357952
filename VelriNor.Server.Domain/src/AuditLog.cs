/*
 * Records one audited action for a tenant. The acting user, target and JSON metadata are optional,
 * and OccurredAt defaults to the UTC time of creation.
 */
namespace VelriNor.Server.Domain;

public class AuditLog
{
    public Guid Id { get; private set; } = Guid.NewGuid();
    public required Guid TenantId { get; set; }
    public Guid? ActorUserId { get; set; }
    public required string Action { get; set; }
    public string? TargetType { get; set; }
    public Guid? TargetId { get; set; }
    public string? MetadataJson { get; set; }
    public DateTimeOffset OccurredAt { get; set; } = DateTimeOffset.UtcNow;
}
