using System;
using VelriNor.Server.Domain;

namespace VelriNor.Server.Application.Chat;

/// <summary>
/// Read-side projection of a persisted `ChatMessage`, carrying the recipient's resolved `Hostname`
/// (supplied by the caller, since the Domain entity has no Hostname). Built via `From`.
/// </summary>
public sealed record ChatMessageDto(
    Guid Id,
    Guid TenantId,
    Guid ComputerId,
    string Hostname,
    string Direction,
    string SenderName,
    string Text,
    string Kind,
    int? CallDurationSeconds,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ReadAt)
{
    /// <summary>
    /// The arguments are positional, and Direction, SenderName, Text and Kind are all strings.
    /// Reordering them still compiles but swaps the fields silently. Hostname comes from the
    /// caller, not the message.
    /// </summary>
    public static ChatMessageDto From(ChatMessage m, string hostname) => new(
        m.Id, m.TenantId, m.ComputerId, hostname, m.Direction, m.SenderName, m.Text,
        m.Kind, m.CallDurationSeconds, m.CreatedAt, m.ReadAt);
}

/// <summary>
/// One row in the chat conversation list: the latest message for a given computer, carrying the
/// recipient's resolved `Hostname`, its status and an `UnreadCount` for the badge.
/// </summary>
public sealed record ChatConversationDto(
    Guid ComputerId,
    string Hostname,
    string Status,
    ChatMessageDto? LastMessage,
    int UnreadCount);
