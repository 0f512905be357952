namespace VelriNor.Console.Services;

/// <summary>One conversation in the list.</summary>
public record ChatConversationData(
    string ComputerId,
    string Hostname,
    string Status,
    ChatMessageData? LastMessage,
    int UnreadCount);

/// <summary>
/// One call recorded inline in a conversation.
/// </summary>
/// <param name="DurationSeconds">Length in seconds; zero for a missed call.</param>
public record ChatCallData(int DurationSeconds);

/// <summary>One message within a conversation.</summary>
public record ChatMessageData(
    string Id,
    string ComputerId,
    string Hostname,
    bool IsOutgoing,
    string? Sender,
    string Text,
    bool IsCall,
    int CallDurationSeconds,
    DateTimeOffset CreatedAt,
    bool IsRead);

/// <summary>
/// One page of history, oldest first.
/// </summary>
/// <param name="Messages">The page contents, oldest first.</param>
/// <param name="HasMore">True when older messages exist beyond this page.</param>
public record ChatHistoryPage(IReadOnlyList<ChatMessageData> Messages, bool HasMore);

/// <summary>An event pushed to console operators over <see cref="IChatClient.WatchAsync"/>.</summary>
/// <param name="Message">A newly stored message, or null when the event is a read receipt.</param>
/// <param name="ReadComputerId">The computer whose messages were marked read, when this is a receipt.</param>
public record ChatEventData(ChatMessageData? Message, string? ReadComputerId);

/// <summary>
/// Client side of the persisted operator chat; lets the console read and send
/// conversations. Every call carries the console caller certificate.
/// </summary>
public interface IChatClient
{
    /// <summary>
    /// Lists conversations with their latest message, most recently active first.
    /// </summary>
    Task<IReadOnlyList<ChatConversationData>> ListConversationsAsync(CancellationToken ct = default);

    /// <summary>
    /// Fetches one page of history, oldest first.
    /// </summary>
    /// <param name="computerId">The conversation to read.</param>
    /// <param name="beforeId">When set, only messages before this id are returned; older messages load as the window scrolls.</param>
    /// <param name="take">Maximum messages to return.</param>
    Task<ChatHistoryPage> GetHistoryAsync(string computerId, string? beforeId = null,
        int take = 50, CancellationToken ct = default);

    /// <summary>
    /// Sends a message to an agent - delivered live and stored for replay.
    /// </summary>
    Task<ChatMessageData> SendMessageAsync(string computerId, string text, CancellationToken ct = default);

    /// <summary>
    /// Marks a conversation's messages as read.
    /// </summary>
    Task MarkReadAsync(string computerId, CancellationToken ct = default);

    /// <summary>
    /// Watches all conversations live: new messages and read receipts as they happen.
    /// </summary>
    IAsyncEnumerable<ChatEventData> WatchAsync(CancellationToken ct = default);
}
