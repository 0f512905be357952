using VelriNor.Console.Services;

namespace VelriNor.Console.ViewModels.Chat;

/// <summary>One message in a conversation; a call is shown as a centred meta line.</summary>
public sealed class ChatBubbleViewModel(ChatMessageData message)
{
    public ChatMessageData Message { get; } = message;
    public string Id => Message.Id;
    public bool IsMeta => Message.IsCall;
    public bool IsMine => Message.IsOutgoing;
    public string Text => Message.IsCall ? CallText(Message) : Message.Text;
    public string TimeLabel { get; } = TimeText(message.CreatedAt, DateTimeOffset.Now);

    /// <summary>A call with no duration is shown as missed.</summary>
    public static string CallText(ChatMessageData m) =>
        m.CallDurationSeconds > 0
            ? $"Call · {m.CallDurationSeconds / 60}:{m.CallDurationSeconds % 60:00}"
            : "Missed call";

    /// <summary>The clock time for today's messages, the date and time for older ones.</summary>
    public static string TimeText(DateTimeOffset at, DateTimeOffset now)
    {
        var local = at.ToLocalTime();
        return local.Date == now.ToLocalTime().Date ? local.ToString("t") : local.ToString("MMM d, t");
    }
}
