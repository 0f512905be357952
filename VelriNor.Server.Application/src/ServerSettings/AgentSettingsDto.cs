/*
 * Immutable record grouping three agent settings, compared by value across all fields.
 */
namespace VelriNor.Server.Application.ServerSettings;

public sealed record AgentSettingsDto(
    bool AutoUpdateEnabled,
    int UpdateCheckIntervalMinutes,
    int DeploymentTimeoutMinutes);
