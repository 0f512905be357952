/*
 * Positional record summarizing one computer's chat conversation, with its latest message and
 * unread count.
 */
namespace VelriNor.Console.Services;

public record ChatConversationData(
    string ComputerId,
    string Hostname,
    string Status,
    ChatMessageData LastMessage,
    int UnreadCount);
