using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Persistence;
using VelriNor.Server.Infrastructure.ServerSettings;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Infrastructure;

/// <summary>Backups and restore with PostgreSQL's own tools, retention clean-up and the settings file.</summary>
public class ServerMaintenanceTests(ServerMaintenanceTests.Database database) : IClassFixture<ServerMaintenanceTests.Database>
{
    /// <summary>
    /// A fixture of its own, so restoring a backup never touches the database other test classes
    /// use. The last PostgreSQL version directory in string order is used. With no such directory
    /// the setting is null and the tools come from PATH.
    /// </summary>
    public sealed class Database() : PostgresDatabase(new Dictionary<string, string?>
    {
        // Debian's PostgreSQL keeps pg_dump / pg_restore out of PATH.
        ["ServerSettings:PostgresBinDirectory"] = Directory.Exists("/usr/lib/postgresql")
            && Directory.GetDirectories("/usr/lib/postgresql").Order().LastOrDefault() is { } v ? Path.Combine(v, "bin") : null,
    }, null);

    [Fact]
    public async Task Backup_is_listed_and_a_queued_restore_is_applied_at_the_next_start()
    {
        var backup = await database.With<IDatabaseMaintenance, BackupResult>(m => m.BackupAsync("manual test"));
        Assert.True(backup.Success, backup.Message);
        // A tenant added after the backup shows whether the restore rolled it back.
        await database.With<VelriNorDbContext, int>(db => { db.Tenants.Add(new Tenant { Name = "after the backup" }); return db.SaveChangesAsync(); });

        var step = await database.With<IDatabaseMaintenance, OperationStep>(m => Task.FromResult(m.PrepareRestore(backup.FileName)));
        Assert.Equal(StepStatus.Ok, step.Status);
        // A name that climbs out of the backups directory is refused.
        Assert.Equal(StepStatus.Failed, (await database.With<IDatabaseMaintenance, OperationStep>(m => Task.FromResult(m.PrepareRestore("../" + backup.FileName)))).Status);

        var options = await database.With<IOptions<ServerSettingsOptions>, ServerSettingsOptions>(o => Task.FromResult(o.Value));
        // Pooled connections from the earlier scopes are closed before the restore works on the
        // same database.
        Npgsql.NpgsqlConnection.ClearAllPools();
        // This is the step the server runs at start, called directly here.
        await PendingRestore.ApplyIfPresentAsync(options, database.ConnectionString, NullLogger.Instance);

        var status = await database.With<IDatabaseMaintenance, string?>(m => Task.FromResult(m.RestoreStatus));
        Assert.StartsWith("Restored " + backup.FileName, status);
        Assert.DoesNotContain(await database.With<VelriNorDbContext, List<string>>(db => Task.FromResult(db.Tenants.Select(t => t.Name).ToList())), n => n == "after the backup");
        // This fixture holds only this one backup.
        Assert.Equal(backup.FileName, Assert.Single(await database.With<IDatabaseMaintenance, IReadOnlyList<BackupFileInfo>>(m => Task.FromResult(m.ListBackups()))).FileName);
    }

    [Fact]
    public async Task Retention_deletes_only_what_is_older_than_each_window()
    {
        var now = DateTimeOffset.UtcNow;
        await database.With<VelriNorDbContext, int>(db =>
        {
            // With 30-day windows, the 40-day-old audit entry goes and the 5-day-old one stays.
            db.AuditLogs.AddRange(new AuditLog { TenantId = PostgresDatabase.TenantId, Action = "old", OccurredAt = now.AddDays(-40) },
                new AuditLog { TenantId = PostgresDatabase.TenantId, Action = "new", OccurredAt = now.AddDays(-5) });
            // The alert resolved 40 days ago goes. The open one stays however old, because it is
            // not resolved.
            db.Alerts.AddRange(new Alert { Severity = "warning", Message = "resolved long ago", ResolvedAt = now.AddDays(-40) },
                new Alert { Severity = "warning", Message = "open", TriggeredAt = now.AddDays(-40) });
            return db.SaveChangesAsync();
        });

        var result = await database.With<IDataRetentionCleaner, RetentionResult>(c => c.CleanAsync(
            new ServerSetting { AuditLogRetentionDays = 30, ResolvedAlertRetentionDays = 30, ChatHistoryRetentionDays = 0 }, now));

        // Expected: 1 audit entry, 0 chat messages and 1 alert deleted.
        Assert.Equal((1, 0, 1), (result.AuditLogsDeleted, result.ChatMessagesDeleted, result.AlertsDeleted));
    }

    [Fact]
    public async Task Settings_file_keeps_written_values_and_drops_removed_ones()
    {
        await database.With<IServerConfigFile, int>(f =>
        {
            f.Update(new Dictionary<string, object?> { ["Server:Port"] = 6001, ["Enrollment:SharedToken"] = "rotated-token-0123456789" });
            // Keys match regardless of case, so "server:port" overwrites "Server:Port". A null
            // value removes the key.
            f.Update(new Dictionary<string, object?> { ["server:port"] = 6002, ["Enrollment:SharedToken"] = null });
            // Values read back as strings: 6002 becomes "6002".
            Assert.Equal("6002", f.Get(ServerConfigKeys.ServerPort));
            // Removed from the file, the value falls back to the running configuration.
            Assert.Equal(PostgresDatabase.EnrollmentToken, f.Get(ServerConfigKeys.EnrollmentToken));
            return Task.FromResult(0);
        });
    }
}
