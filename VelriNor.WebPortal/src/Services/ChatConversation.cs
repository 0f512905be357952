using VelriNor.Console.Services;

namespace VelriNor.WebPortal.Services;

/// One row of the operator's inbox.
public sealed class ChatConversation(
    string computerId, string hostname, string status, ChatMessageData? lastMessage, int unreadCount)
{
    public string ComputerId { get; } = computerId;
    public string Hostname { get; } = hostname;
    public string Status { get; set; } = status;
    public ChatMessageData? LastMessage { get; set; } = lastMessage;
    public int UnreadCount { get; set; } = unreadCount;

    /// <summary>
    /// Case-insensitive; any other status, including the empty one given to a conversation created
    /// from a message, counts as offline.
    /// </summary>
    public bool IsOnline => string.Equals(Status, "online", StringComparison.OrdinalIgnoreCase);

    /// The first letter of the host name, for the conversation's avatar.
    public string Initial => Hostname.Length > 0 ? char.ToUpperInvariant(Hostname[0]).ToString() : "?";
}
