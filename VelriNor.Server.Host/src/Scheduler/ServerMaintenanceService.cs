using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Domain;

namespace VelriNor.Server.Scheduler;

/// <summary>
/// The server's daily jobs: the scheduled database backup (when enabled, at the configured time
/// after local midnight, keeping the configured number of backups) and the data-retention clean-up.
/// </summary>
public sealed class ServerMaintenanceService : ScopedIntervalService
{
    public ServerMaintenanceService(IServiceScopeFactory scopes, ILogger<ServerMaintenanceService> logger)
        : base(scopes, logger) { }

    protected override TimeSpan Interval => TimeSpan.FromMinutes(5);

    public override async Task RunOnceAsync(IServiceProvider services, DateTimeOffset now, CancellationToken ct)
    {
        var store = services.GetRequiredService<IServerSettingsStore>();
        var settings = await store.GetAsync(ct);

        if (settings.BackupScheduleEnabled && !(settings.LastBackupAt >= BackupDueAt(settings, now)))
        {
            var maintenance = services.GetRequiredService<IDatabaseMaintenance>();
            var result = await maintenance.BackupAsync("scheduled", ct);
            if (result.Success)
            {
                maintenance.Prune(settings.BackupKeepCount);
            }
            settings = await store.UpdateAsync(row =>
            {
                row.LastBackupAt = now;
                row.LastBackupStatus = result.Message;
            }, ct);
        }

        if (settings.LastRetentionRunAt is null || now - settings.LastRetentionRunAt >= TimeSpan.FromDays(1))
        {
            var result = await services.GetRequiredService<IDataRetentionCleaner>().CleanAsync(settings, now, ct);
            await store.UpdateAsync(row =>
            {
                row.LastRetentionRunAt = now;
                row.LastRetentionSummary = result.Summary;
            }, ct);
        }
    }

    /// <summary>The latest backup time that has passed, in the server's local time zone: today's, else yesterday's.</summary>
    private static DateTimeOffset BackupDueAt(ServerSetting settings, DateTimeOffset now)
    {
        var local = now.ToLocalTime();
        var due = new DateTimeOffset(local.Date, local.Offset).AddMinutes(settings.BackupTimeMinutes);
        return due <= local ? due : due.AddDays(-1);
    }
}
