/*
 * Stores chat messages exchanged with a tenant's computers and answers history, conversation-list
 * and delivery queries through an EF Core context. Reads use no-tracking queries, and the history
 * and undelivered filters come from ChatQueries. Read marking loads tracked entities and saves
 * them. Delivery marking runs a set-based update instead. History paging takes a message id as its
 * anchor and turns it into that message's timestamp before the page query runs.
 */
using VelriNor.Server.Application.Chat;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace VelriNor.Server.Infrastructure.Chat;

/// <summary>EF-backed <see cref="IChatRepository"/>. Query semantics live in
/// <see cref="ChatQueries"/>.</summary>
public class ChatRepository : IChatRepository
{
    private VelriNorDbContext _db;
    public ChatRepository(VelriNorDbContext db) { _db = db; }

    /// <summary>
    /// Saves at once, so every added message costs its own SaveChangesAsync round trip.
    /// </summary>
    public async Task AddAsync(ChatMessage message, CancellationToken ct = default)
    {
        _db.ChatMessages.Add(message);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<ChatMessage>> GetHistoryAsync(
        Guid tenantId, Guid computerId, Guid? beforeId, int take, CancellationToken ct = default)
    {
        DateTimeOffset? before = null;
        if (beforeId is { } anchorId)
        {
            // The anchor lookup is scoped to the same tenant and computer, so an id from another
            // conversation is not found.
            before = await _db.ChatMessages.AsNoTracking()
                .Where(m => m.Id == anchorId && m.TenantId == tenantId && m.ComputerId == computerId)
                .Select(m => (DateTimeOffset?)m.CreatedAt)
                .FirstOrDefaultAsync(ct);
            // An unknown anchor returns an empty page rather than falling back to the newest
            // messages.
            if (before is null) return Array.Empty<ChatMessage>();
        }
        var page = await ChatQueries.HistoryPage(_db.ChatMessages.AsNoTracking(), tenantId, computerId, before, take).ToListAsync(ct);
        // The page is reversed in memory after loading, so callers get the opposite of the query's
        // order.
        page.Reverse();
        return page;
    }

    public async Task<IReadOnlyList<ChatConversationDto>> ListConversationsAsync(
        Guid tenantId, CancellationToken ct = default)
    {
        // Computers exist even with zero chat; merge them with the separate
        // last-message and unread aggregates.
        var computers = await _db.Computers.AsNoTracking()
            .Where(c => c.TenantId == tenantId)
            .Select(c => new { c.Id, c.Hostname, c.Status })
            .ToListAsync(ct);
        // Takes the newest message per computer; computers with no messages have no entry here.
        var last = await _db.ChatMessages.AsNoTracking()
            .Where(m => m.TenantId == tenantId)
            .GroupBy(m => m.ComputerId)
            .Select(g => g.OrderByDescending(m => m.CreatedAt).First())
            .ToListAsync(ct);
        // Only inbound messages with no ReadAt are counted, and computers with none are left out
        // of the dictionary.
        var unread = await _db.ChatMessages.AsNoTracking()
            .Where(m => m.TenantId == tenantId && m.Direction == "in" && m.ReadAt == null)
            .GroupBy(m => m.ComputerId)
            .Select(g => new { ComputerId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.ComputerId, x => x.Count, ct);

        return ChatQueries.BuildConversations(
            computers.Select(c => (c.Id, c.Hostname, c.Status)), last, unread);
    }

    /// <summary>
    /// Entities are loaded with tracking so that the changed ReadAt values are written by
    /// SaveChangesAsync; the result is the number of messages marked.
    /// </summary>
    public async Task<int> MarkReadAsync(Guid tenantId, Guid computerId, Guid userId, CancellationToken ct = default)
    {
        var messages = await _db.ChatMessages
            .Where(m => m.TenantId == tenantId && m.ComputerId == computerId && m.Direction == "in" && m.ReadAt == null)
            .ToListAsync(ct);

        // Returning early skips a SaveChangesAsync call when there is nothing to mark.
        if (messages.Count == 0)
        {
            return 0;
        }

        // Every message in the batch gets the same timestamp and reader.
        var now = DateTimeOffset.UtcNow;
        foreach (var m in messages)
        {
            m.ReadAt = now;
            m.ReadByUserId = userId;
        }

        await _db.SaveChangesAsync(ct);
        return messages.Count;
    }

    /// <summary>
    /// Results are detached, so changes made to them are not saved; delivery is recorded through
    /// MarkDeliveredAsync.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>> ListUndeliveredAsync(
        Guid computerId, DateTimeOffset since, int take, CancellationToken ct = default)
        => await ChatQueries.Undelivered(_db.ChatMessages.AsNoTracking(), computerId, since, take).ToListAsync(ct);

    /// <summary>Single-row UPDATE; true when the message was newly marked delivered.</summary>
    public async Task<bool> MarkDeliveredAsync(
        Guid computerId, Guid messageId, DateTimeOffset at, CancellationToken ct = default)
        => await _db.ChatMessages
               .Where(m => m.Id == messageId && m.ComputerId == computerId && m.DeliveredAt == null)
               .ExecuteUpdateAsync(setters => setters.SetProperty(m => m.DeliveredAt, at), ct)
           > 0;
}
