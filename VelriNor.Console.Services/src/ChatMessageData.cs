/*
 * Positional record describing one chat message, where IsCall and CallDurationSeconds also let it
 * represent a call.
 */
namespace VelriNor.Console.Services;

public record ChatMessageData(
    string Id,
    string ComputerId,
    string Hostname,
    bool IsOutgoing,
    string Sender,
    string Text,
    bool IsCall,
    int CallDurationSeconds,
    DateTimeOffset CreatedAt,
    bool IsRead);
