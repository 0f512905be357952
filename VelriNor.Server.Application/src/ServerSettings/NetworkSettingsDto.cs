/*
 * Immutable record holding two integer ports and a host string, compared by value.
 */
namespace VelriNor.Server.Application.ServerSettings;

public sealed record NetworkSettingsDto(
    int ServerPort,
    int WebPort,
    string AgentHost);
