namespace VelriNor.Server.Domain;

/// <summary>
/// A recurring task the server fires on a cron schedule. PayloadJson carries the
/// per-type arguments.
/// </summary>
public class ScheduledTask
{
    public Guid Id { get; private set; } = Guid.NewGuid();
    public required Guid TenantId { get; set; }
    public required string Name { get; set; }
    public bool IsEnabled { get; set; } = true;
    public required string CronExpression { get; set; }
    public required string TaskType { get; set; }
    /// <summary>
    /// Nullable, so task types that take no arguments may leave it unset.
    /// </summary>
    public string? PayloadJson { get; set; }
    public DateTimeOffset? LastRunAt { get; set; }
    /// <summary>
    /// Null until set; nothing here derives it from CronExpression.
    /// </summary>
    public DateTimeOffset? NextRunAt { get; set; }
}
