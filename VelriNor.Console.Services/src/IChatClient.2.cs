namespace VelriNor.Console.Services;

public interface IChatClient
{
    Task<IReadOnlyList<ChatConversationData>> ListConversationsAsync(CancellationToken ct = default);
    Task<ChatHistoryPage> GetHistoryAsync(string computerId, string? beforeId = null, int take = 50, CancellationToken ct = default);
    Task<ChatMessageData> SendMessageAsync(string computerId, string text, CancellationToken ct = default);
    Task MarkReadAsync(string computerId, CancellationToken ct = default);
    IAsyncEnumerable<ChatEventData> WatchAsync(CancellationToken ct = default);
}
