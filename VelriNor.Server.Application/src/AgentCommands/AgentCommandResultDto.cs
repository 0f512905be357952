namespace VelriNor.Server.Application.AgentCommands;

// What the upload path hands the service layer. It grows out of the chat
// relay's ChatResultDto, gaining a CommandId — the only key that matches a row enqueued for a
// computer the admin has since renamed or swapped.
public sealed record AgentCommandResultDto(
    Guid CommandId,
    Guid ComputerId,
    string Status,
    string? Message,
    string? PayloadJson);
