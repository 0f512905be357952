using MediatR;

namespace VelriNor.Server.Application.Chat;

/// <summary>A chat event fanned out via <see cref="IChatNotifier"/> to the chat consoles and webapp.</summary>
public sealed record ChatEventDto(Guid TenantId, ChatMessageDto? Message, Guid? ReadComputerId);
