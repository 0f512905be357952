using VelriNor.Server.Application.Computers;
using VelriNor.Server.Domain;
using MediatR;

namespace VelriNor.Server.Application.Chat;

/// <summary>
/// Logs a chat call that was placed in the chat window, as reported by the webapp once the call
/// has ended, with the call's duration in seconds.
/// </summary>
public record RecordVoiceCallCommand(
    Guid TenantId,
    string? SenderName,
    Guid ComputerId,
    int DurationSeconds)
    : IRequest;

/// <summary>Persists the call-summary message and fans it out to the portal's chat windows.</summary>
public class RecordVoiceCallCommandHandler(
    IComputerRepository computers,
    IChatRepository chat,
    IChatNotifier notifier) : IRequestHandler<RecordVoiceCallCommand>
{
    /// <summary>
    /// Unlike sending a message, recording a call writes no audit entry and queues no agent
    /// command.
    /// </summary>
    public async Task Handle(RecordVoiceCallCommand request, CancellationToken ct)
    {
        var computer = await computers.FindByIdAsync(request.ComputerId, ct);
        // An unknown computer, or one in another tenant, is dropped silently rather than rejected.
        if (computer is null || computer.TenantId != request.TenantId) return;

        // Negative durations become zero and so are logged as a missed call, e.g. -5 → 0 → "Missed
        // call".
        var duration = Math.Max(0, request.DurationSeconds);
        var message = new ChatMessage
        {
            TenantId = request.TenantId,
            ComputerId = computer.Id,
            Direction = "out",
            SenderName = SendChatMessageCommandHandler.SenderName(request.SenderName),
            // A zero-second report means the call was never answered: a missed call.
            Text = duration > 0 ? "Call" : "Missed call",
            Kind = "call",
            CallDurationSeconds = duration,
        };
        await chat.AddAsync(message, ct);
        notifier.Publish(new ChatEventDto(request.TenantId, ChatMessageDto.From(message, computer.Hostname),
            ReadComputerId: null));
    }
}
