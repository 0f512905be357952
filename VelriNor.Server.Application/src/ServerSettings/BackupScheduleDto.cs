namespace VelriNor.Server.Application.ServerSettings;

/// <summary>
/// Current scheduled-backup configuration. <c>DailyTime</c> is the time of day the backup runs; <c>KeepCount</c> is the number of
/// scheduled backups to keep. <c>Enabled</c> is false when the job is disabled.
/// </summary>
public sealed record BackupScheduleDto(bool Enabled, string DailyTime, int KeepCount);
