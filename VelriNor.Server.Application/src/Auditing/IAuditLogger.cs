namespace VelriNor.Server.Application.Auditing;

/// <summary>
/// Records who did what. Async so an implementation may buffer and write in batches, and so a
/// caller that must record an audit row before acting on its result (a failed sign-in) can.
/// </summary>
public interface IAuditLogger
{
    /// <summary>
    /// actorUserId is nullable so rows can be written with no acting user.
    /// </summary>
    Task LogAsync(
        Guid tenantId,
        Guid? actorUserId,
        string action,
        string? targetType = null,
        Guid? targetId = null,
        object? metadata = null,
        CancellationToken ct = default);
}
