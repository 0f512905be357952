namespace VelriNor.Server.Application.AgentCommands;

// The protocol-facing view of a pending command — what an agent receives when it
// fetches its queue.
public sealed record QueuedAgentCommand(
    Guid CommandId,
    Guid TenantId,
    Guid ComputerId,
    string CommandType,
    byte[] Payload,
    DateTimeOffset CreatedAt);
