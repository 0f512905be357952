/*
 * Declares chat storage: adding messages, paged history per computer, conversation summaries per
 * tenant, per-user read marking, and per-computer delivery tracking.
 */
namespace VelriNor.Server.Application.Chat;

using VelriNor.Server.Domain;

/// <summary>Persists chat messages between operators and computers, and their read/delivery state.</summary>
public interface IChatRepository
{
    Task AddAsync(ChatMessage message, CancellationToken ct = default);

    /// <summary>
    /// beforeId may be null; take bounds how many messages come back.
    /// </summary>
    Task<IReadOnlyList<ChatMessage>> GetHistoryAsync(Guid tenantId, Guid computerId, Guid? beforeId, int take, CancellationToken ct = default);

    Task<IReadOnlyList<ChatConversationDto>> ListConversationsAsync(Guid tenantId, CancellationToken ct = default);

    Task<int> MarkReadAsync(Guid tenantId, Guid computerId, Guid userId, CancellationToken ct = default);

    /// <summary>
    /// Takes no tenant id; since and take bound which undelivered messages are read.
    /// </summary>
    Task<IReadOnlyList<ChatMessage>> ListUndeliveredAsync(Guid computerId, DateTimeOffset since, int take, CancellationToken ct = default);

    Task<bool> MarkDeliveredAsync(Guid computerId, Guid messageId, DateTimeOffset at, CancellationToken ct = default);
}
