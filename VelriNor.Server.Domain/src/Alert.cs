namespace VelriNor.Server.Domain;

/// <summary>
/// One fired alert. ComputerId is nullable because an alert doesn't always map to a
/// single machine.
/// </summary>
public class Alert
{
    public Guid Id { get; private set; } = Guid.NewGuid();
    public Guid? RuleId { get; set; }
    public Guid? ComputerId { get; set; }
    public required string Severity { get; set; }
    public required string Message { get; set; }
    /// <summary>
    /// Defaults to the UTC time this object is constructed, not when it is stored.
    /// </summary>
    public DateTimeOffset TriggeredAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Null until acknowledged, as are AcknowledgedBy and ResolvedAt until set.
    /// </summary>
    public DateTimeOffset? AcknowledgedAt { get; set; }
    public Guid? AcknowledgedBy { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
}
