/*
 * Records one audit entry per call. It builds an AuditLog row from the tenant, the optional actor,
 * the action and the optional target, serializes any metadata object to JSON (null metadata stays
 * null), and saves the row at once through the injected database context.
 */
using System.Text.Json;
using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Persistence;

namespace VelriNor.Server.Infrastructure.Auditing;

public class AuditLogger : IAuditLogger
{
    private readonly VelriNorDbContext _db;

    public AuditLogger(VelriNorDbContext db)
    {
        _db = db;
    }

    public async Task LogAsync(
        Guid tenantId,
        Guid? actorUserId,
        string action,
        string? targetType = null,
        Guid? targetId = null,
        object? metadata = null,
        CancellationToken ct = default)
    {
        _db.AuditLogs.Add(new AuditLog
        {
            TenantId = tenantId,
            ActorUserId = actorUserId,
            Action = action,
            TargetType = targetType,
            TargetId = targetId,
            MetadataJson = metadata is null ? null : JsonSerializer.Serialize(metadata)
        });

        // Saving here also commits any other pending changes tracked by the same context instance.
        await _db.SaveChangesAsync(ct);
    }
}
