/*
 * Carries a settings change in which every section is optional and defaults to null.
 */
namespace VelriNor.Server.Application.ServerSettings;

/// <summary>
/// RestartNow is false unless set.
/// </summary>
public sealed record ServerSettingsUpdate(
    NetworkSettingsDto? Network = null,
    SecuritySettingsDto? Security = null,
    AgentSettingsDto? Agents = null,
    RetentionSettingsDto? Retention = null,
    string? OrganizationName = null,
    BackupScheduleDto? BackupSchedule = null,
    bool RestartNow = false);
