namespace VelriNor.Server.Application.AgentCommands;

/// <summary>
/// Status strings shared with the agent contract's command results. Plain constants rather than an
/// enum so the status stays a string.
/// </summary>
public static class AgentCommandStatus
{
    /// <summary>
    /// These literal strings cross the agent contract; changing one changes what agents and stored
    /// results compare against.
    /// </summary>
    public const string Pending = "pending";
    public const string Delivered = "delivered";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string Expired = "expired";
}

/// <summary>
/// The in-process queue between the command-send endpoint and the agent hub. Per-computer command
/// channels (the controller enqueues, the agent's open hub stream drains), plus tenant-scoped
/// stores for agent-reported results.
/// </summary>
public interface IAgentCommandQueue
{
    /// <summary>
    /// Synchronous and in-process; the send handler calls it once per target.
    /// </summary>
    void Enqueue(QueuedAgentCommand command);

    /// <summary>The computer's command stream.</summary>
    IAsyncEnumerable<QueuedAgentCommand> Subscribe(Guid computerId, CancellationToken ct);

    bool ReportResult(Guid computerId, Guid commandId, bool succeeded, string message, string payloadJson);

    /// <summary>Queued or delivered and not yet expired — i.e. the agent may still report on it.</summary>
    bool IsInFlight(Guid commandId);

    /// <summary>
    /// Takes the tenant so lookups stay inside that tenant's result store.
    /// </summary>
    IReadOnlyList<AgentCommandResultDto> GetResults(Guid tenantId, IReadOnlyCollection<Guid> commandIds);
}
