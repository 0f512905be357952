/*
 * Immutable record of three integer retention periods, compared field by field.
 */
namespace VelriNor.Server.Application.ServerSettings;

public sealed record RetentionSettingsDto(
    int AuditLogDays,
    int ChatHistoryDays,
    int ResolvedAlertDays);
