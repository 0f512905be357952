/*
 * Positional record holding one page of chat messages plus a HasMore flag.
 */
namespace VelriNor.Console.Services;

public record ChatHistoryPage(IReadOnlyList<ChatMessageData> Messages, bool HasMore);
