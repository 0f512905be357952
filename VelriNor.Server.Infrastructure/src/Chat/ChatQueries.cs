using VelriNor.Server.Application.Chat;
using VelriNor.Server.Domain;

namespace VelriNor.Server.Infrastructure.Chat;

/// <summary>
/// EF-translatable query shapes for chat history and conversations.
/// </summary>
public static class ChatQueries
{
    /// <summary>A computer's messages for a tenant, newest-first, optionally older than <paramref name="before"/>.</summary>
    public static IQueryable<ChatMessage> HistoryPage(
        IQueryable<ChatMessage> source,
        Guid tenantId,
        Guid computerId,
        DateTimeOffset? before,
        int take) =>
        source
            .Where(m => m.TenantId == tenantId && m.ComputerId == computerId
                        && (before == null || m.CreatedAt < before))
            .OrderByDescending(m => m.CreatedAt)
            .Take(take);

    /// <summary>Operator messages never delivered to the agent, oldest-first, bounded to recent ones.</summary>
    public static IQueryable<ChatMessage> Undelivered(
        IQueryable<ChatMessage> source,
        Guid computerId,
        DateTimeOffset since,
        int take) =>
        source
            .Where(m => m.ComputerId == computerId
                        && m.Direction == "out"
                        && m.Kind == "message"
                        && m.DeliveredAt == null
                        && m.CreatedAt > since)
            .OrderBy(m => m.CreatedAt)
            .Take(take);

    /// <summary>
    /// Pure projection of computers + their last message + unread counts into the conversation list,
    /// most-recently-active first.
    /// </summary>
    public static IReadOnlyList<ChatConversationDto> BuildConversations(
        IEnumerable<(Guid Id, string Hostname, ComputerStatus Status)> computers,
        IEnumerable<ChatMessage> lastMessages,
        IReadOnlyDictionary<Guid, int> unreadCounts)
    {
        // lastMessages may hold several rows per computer, so keep only the newest of each; MaxBy
        // cannot return null here because every group has at least one item.
        var lastByComputer = lastMessages
            .GroupBy(m => m.ComputerId)
            .ToDictionary(g => g.Key, g => g.MaxBy(m => m.CreatedAt)!);

        // Computers with no messages sort as DateTimeOffset.MinValue, so they come last. Ties are
        // ordered by hostname, ignoring case, so the list order is stable.
        return computers
            .Select(c =>
            {
                // A computer with no message keeps last as null, and its unread count falls back
                // to 0.
                lastByComputer.TryGetValue(c.Id, out var last);
                return new ChatConversationDto(
                    c.Id,
                    c.Hostname,
                    c.Status.ToString().ToLowerInvariant(),
                    last is not null ? ChatMessageDto.From(last, c.Hostname) : null,
                    unreadCounts.GetValueOrDefault(c.Id));
            })
            .OrderByDescending(c => c.LastMessage?.CreatedAt ?? DateTimeOffset.MinValue)
            .ThenBy(c => c.Hostname, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
