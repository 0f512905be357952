/*
 * Holds server-wide tunables. A new row defaults to auto-update on, update checks every 15
 * minutes, a 60-minute deployment timeout, BackupTimeMinutes of 120 and seven kept backups.
 * Scheduled backups start off, and every retention period starts at 0.
 */
namespace VelriNor.Server.Domain;

/// <summary>
/// Singleton (Id is always 1) — the one settings row read by everything that needs a
/// tunable server-wide value.
/// </summary>
public class ServerSetting
{
    public const int SingletonId = 1;

    public int Id { get; set; } = SingletonId;
    public string OrganizationName { get; set; } = string.Empty;
    public bool AgentAutoUpdateEnabled { get; set; } = true;
    public int AgentUpdateCheckIntervalMinutes { get; set; } = 15;
    public int AgentDeploymentTimeoutMinutes { get; set; } = 60;
    public int BackupTimeMinutes { get; set; } = 120;
    public int BackupKeepCount { get; set; } = 7;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    public int AuditLogRetentionDays { get; set; }

    public int ChatHistoryRetentionDays { get; set; }
    public int ResolvedAlertRetentionDays { get; set; }
    public DateTimeOffset? LastRetentionRunAt { get; set; }
    public string? LastRetentionSummary { get; set; }

    public bool BackupScheduleEnabled { get; set; }

    public DateTimeOffset? LastBackupAt { get; set; }
    public string? LastBackupStatus { get; set; }

    public DateTimeOffset? EnrollmentTokenRotatedAt { get; set; }

    public string? PendingCertificatePin { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow, but every member is a value type or an immutable string, so the
    /// copy shares no mutable state with the original.
    /// </summary>
    public ServerSetting Copy() => (ServerSetting)MemberwiseClone();
}
