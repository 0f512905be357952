using VelriNor.Server.Application.Chat;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Server.Grpc;

/// <summary>The chat message mapper the endpoints in ChatServiceImpl.cs call.</summary>
public partial class ChatServiceImpl
{
    private static ChatItem ToProto(ChatMessageDto m) => new()
    {
        Id = m.Id.ToString(),
        ComputerId = m.ComputerId.ToString(),
        Hostname = m.Hostname,
        Direction = m.Direction,
        Sender = m.SenderName,
        Text = m.Text,
        Kind = m.Kind,
        CallDurationSeconds = m.CallDurationSeconds ?? 0,
        CreatedAtUnixMs = m.CreatedAt.ToUnixTimeMilliseconds(),
        Read = m.ReadAt is not null,
    };
}
