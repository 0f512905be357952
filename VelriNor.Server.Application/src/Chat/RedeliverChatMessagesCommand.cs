using MediatR;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelriNor.Server.Application.AgentCommands;
using VelriNor.Server.Domain;

namespace VelriNor.Server.Application.Chat;

/// <summary>
/// Re-queues the agent-facing `show_message` command for recent undelivered chat messages when
/// the recipient's agent (re)connects.
///
/// `BuildAgentPayload` is a caller-supplied delegate that turns sender name and text into the
/// wire payload of the command.
///
/// Messages whose command is still in flight (via `IAgentCommandQueue.IsInFlight`) are skipped
/// so a reconnect never duplicates a message still in transit.
/// </summary>
public record RedeliverChatMessagesCommand(
    Guid ComputerId,
    Func<string, string, byte[]> BuildAgentPayload) : IRequest<int>;

public class RedeliverChatMessagesCommandHandler : IRequestHandler<RedeliverChatMessagesCommand, int>
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Per-connect cap on how many undelivered messages a single reconnect will redeliver.
    /// </summary>
    public const int MaxPerConnect = 50;

    private readonly IChatRepository _chat;
    private readonly IAgentCommandQueue _commandQueue;
    private readonly TimeProvider _time;

    public RedeliverChatMessagesCommandHandler(IChatRepository chat, IAgentCommandQueue commandQueue, TimeProvider time)
    {
        _chat = chat;
        _commandQueue = commandQueue;
        _time = time;
    }

    public async Task<int> Handle(RedeliverChatMessagesCommand request, CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        // The cutoff is the current time minus seven days. The cap of 50 applies before the
        // in-flight filter, so fewer than 50 may be queued even when more are undelivered.
        var candidates = await _chat.ListUndeliveredAsync(request.ComputerId, now - MaxAge, MaxPerConnect, ct);
        var sent = 0;

        // IsInFlight is checked per message id, so a message whose command is still pending is not
        // enqueued a second time.
        foreach (var message in candidates.Where(m => !_commandQueue.IsInFlight(m.Id)))
        {
            // The command id is the message id. This is what lets the delivery confirmation and
            // IsInFlight map back to the chat message.
            _commandQueue.Enqueue(new QueuedAgentCommand(
                message.Id,
                message.TenantId,
                message.ComputerId,
                "show_message",
                request.BuildAgentPayload(message.SenderName, message.Text),
                now));
            sent++;
        }

        return sent;
    }
}
