/*
 * Positional record pairing a chat message with a separate ReadComputerId string.
 */
namespace VelriNor.Console.Services;

public record ChatEventData(ChatMessageData Message, string ReadComputerId);
