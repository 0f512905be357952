using MediatR;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNor.Server.Application.Chat;

/// <summary>
/// Records that the agent delivered a chat message whose `show_message` command has the given
/// CommandId on the given computer.
/// </summary>
public record MarkChatDeliveredCommand(Guid ComputerId, Guid CommandId) : IRequest<bool>;

public class MarkChatDeliveredCommandHandler : IRequestHandler<MarkChatDeliveredCommand, bool>
{
    private readonly IChatRepository _chat;
    private readonly TimeProvider _time;

    public MarkChatDeliveredCommandHandler(IChatRepository chat, TimeProvider time)
    {
        _chat = chat;
        _time = time;
    }

    /// <summary>
    /// The delivery time is taken when the confirmation is handled, not reported by the agent.
    /// ComputerId scopes the CommandId to that computer.
    /// </summary>
    public Task<bool> Handle(MarkChatDeliveredCommand request, CancellationToken ct) =>
        _chat.MarkDeliveredAsync(request.ComputerId, request.CommandId, _time.GetUtcNow(), ct);
}
