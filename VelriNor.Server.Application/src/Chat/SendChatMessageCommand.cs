using VelriNor.Server.Application.AgentCommands;
using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Domain;
using MediatR;

namespace VelriNor.Server.Application.Chat;

/// <summary>An IT technician sends a message to one computer's user (the chat console / webapp).</summary>
/// <param name="BuildAgentPayload">Builds the opaque <c>{ sender, text }</c> payload the agent's
/// native popup expects. Supplied by the API/webapp layer (it's a DTO concern the Application layer
/// shouldn't define) and only invoked once we know the computer exists and belongs to the tenant.</param>
public record SendChatMessageCommand(
    Guid TenantId,
    Guid ActorUserId,
    string? SenderName,
    Guid ComputerId,
    string Text,
    Func<string, string, byte[]> BuildAgentPayload) : IRequest<ChatMessageDto>;

/// <summary>Records the outbound message, queues a native <c>show_message</c>, audits, and fans out.</summary>
public class SendChatMessageCommandHandler(
    IComputerRepository computers,
    IChatRepository chat,
    IChatNotifier notifier,
    IAgentCommandQueue commandQueue,
    IAuditLogger auditLogger) : IRequestHandler<SendChatMessageCommand, ChatMessageDto>
{
    /// <summary>
    /// Fallback sender name when the portal user has none on record.
    /// </summary>
    public const string DefaultSender = "IT Support";

    public async Task<ChatMessageDto> Handle(SendChatMessageCommand request, CancellationToken ct)
    {
        // Trimmed before the length check, so whitespace-only text is rejected and the
        // 4000-character limit counts only the kept text.
        var text = request.Text.Trim();
        if (text.Length == 0 || text.Length > ChatMessage.MaxTextLength)
            throw new ArgumentException($"Message text is required (max {ChatMessage.MaxTextLength} chars).");

        var computer = await computers.FindByIdAsync(request.ComputerId, ct);
        // A computer in another tenant is reported exactly like a missing one.
        if (computer is null || computer.TenantId != request.TenantId) throw new KeyNotFoundException("Computer not found.");

        // The stored message and the agent popup both show this same sender label.
        var sender = SenderName(request.SenderName);

        var message = new ChatMessage
        {
            TenantId = request.TenantId,
            ComputerId = computer.Id,
            Direction = "out",
            SenderName = sender,
            Text = text,
        };
        await chat.AddAsync(message, ct);
        // Read after AddAsync; the message, the queued command and the audit entry all carry this
        // one id.
        var commandId = message.Id;

        commandQueue.Enqueue(new QueuedAgentCommand(
            commandId, request.TenantId, computer.Id, "show_message",
            request.BuildAgentPayload(sender, text), CreatedAt: DateTimeOffset.UtcNow));

        // Only the text's length is audited, not its content.
        await auditLogger.LogAsync(request.TenantId, request.ActorUserId, "chat.message", "computer", computer.Id,
            new { messageId = message.Id, commandId, textLength = text.Length }, ct);

        var dto = ChatMessageDto.From(message, computer.Hostname);
        notifier.Publish(new ChatEventDto(request.TenantId, dto, ReadComputerId: null));
        return dto;
    }

    /// <summary>Trims the portal user's display name for use as the sender label, or the
    /// neutral <see cref="DefaultSender"/> when there isn't one on record.</summary>
    internal static string SenderName(string? name)
    {
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0) return DefaultSender;
        // Names over 200 characters are cut, so a 250-character name keeps its first 200.
        return trimmed.Length > ChatMessage.MaxSenderLength ? trimmed[..ChatMessage.MaxSenderLength] : trimmed;
    }
}
