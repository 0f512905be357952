/*
 * Message-only exception type that callers can catch apart from others.
 */
namespace VelriNor.Server.Application.ServerSettings;

public sealed class ServerSettingsValidationException(string message) : Exception(message);
