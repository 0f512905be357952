/*
 * Exception type that carries only a message and adds nothing else.
 */
namespace VelriNor.Server.Application.ServerSettings;

public sealed class ConfirmationRequiredException(string message) : Exception(message);
