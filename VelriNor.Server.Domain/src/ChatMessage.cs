namespace VelriNor.Server.Domain;

public static class ChatDirection
{
    /// <summary>Machine → operator.</summary>
    public const string In = "in";
    /// <summary>Operator → machine.</summary>
    public const string Out = "out";
}

public static class ChatKind
{
    public const string Message = "message";
    /// <summary>Metadata-only call record.</summary>
    public const string Call = "call";
}

/// <summary>
/// One plain-text chat message or metadata-only call record, per machine. Scoped by
/// (TenantId, ComputerId).
/// </summary>
public class ChatMessage
{
    public const int MaxTextLength = 4000;
    public const int MaxSenderLength = 200;

    public Guid Id { get; private set; } = Guid.NewGuid();
    public required Guid TenantId { get; set; }
    public required Guid ComputerId { get; set; }
    public required string Direction { get; set; }
    public required string SenderName { get; set; }
    public required string Text { get; set; }
    /// <summary>"message" (default) or "call" (metadata-only).</summary>
    public string Kind { get; set; } = ChatKind.Message;
    /// <summary>Call duration in seconds, for Kind == "call".</summary>
    public int? CallDurationSeconds { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ReadAt { get; set; }
    /// <summary>The operator who marked the message read.</summary>
    public Guid? ReadByUserId { get; set; }
    public DateTimeOffset? DeliveredAt { get; set; }
}
