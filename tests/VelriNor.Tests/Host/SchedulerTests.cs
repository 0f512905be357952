using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using VelriNor.Server.Application.Alerts;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.ServerSettings;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Persistence;
using VelriNor.Server.Scheduler;
using VelriNor.Tests.Support;

namespace VelriNor.Tests.Host;

/// <summary>One pass of each background service over the real database, as the host's registrations build them.</summary>
public class SchedulerTests(PostgresDatabase database) : IClassFixture<PostgresDatabase>
{
    /// <summary>
    /// Each service takes the fixture's scope factory, just as the host's registrations build it.
    /// </summary>
    private readonly IServiceScopeFactory _scopes = database.Services.GetRequiredService<IServiceScopeFactory>();

    /// <summary>
    /// Each pass runs in a fresh scope with an explicit clock, so time-based rules do not depend on
    /// the wall clock.
    /// </summary>
    private async Task RunAsync(ScopedIntervalService service, DateTimeOffset now)
    {
        await using var scope = database.CreateScope();
        await service.RunOnceAsync(scope.ServiceProvider, now, CancellationToken.None);
    }

    private async Task<Computer> AddComputerAsync(Guid tenantId, ComputerStatus status, float cpu, DateTimeOffset lastSeen)
    {
        // A random hostname suffix keeps computers from different tests apart. RAM is always half
        // the CPU value.
        var computer = new Computer
        {
            TenantId = tenantId, Hostname = "pc-" + Guid.NewGuid().ToString("N")[..6], AgentTokenHash = "x",
            Status = status, LastCpuPct = cpu, LastRamPct = cpu / 2, LastSeenAt = lastSeen,
        };
        await database.With<VelriNorDbContext, int>(db => { db.Computers.Add(computer); return db.SaveChangesAsync(); });
        return computer;
    }

    private Task<Computer> FindAsync(Guid id) =>
        database.With<IComputerRepository, Computer>(async r => (await r.FindByIdAsync(id))!);

    [Fact]
    public async Task A_silent_computer_goes_offline_and_a_recent_one_stays_online()
    {
        var now = DateTimeOffset.UtcNow;
        // Two minutes of silence is beyond the offline threshold and ten seconds is within it, so
        // the cut-off lies between them. Each computer gets its own tenant.
        var silent = await AddComputerAsync(Guid.NewGuid(), ComputerStatus.Online, 5, now.AddMinutes(-2));
        var recent = await AddComputerAsync(Guid.NewGuid(), ComputerStatus.Online, 5, now.AddSeconds(-10));

        await RunAsync(new OfflineDetectionService(_scopes, NullLogger<OfflineDetectionService>.Instance), now);

        Assert.Equal(ComputerStatus.Offline, (await FindAsync(silent.Id)).Status);
        Assert.Equal(ComputerStatus.Online, (await FindAsync(recent.Id)).Status);
    }

    [Fact]
    public async Task A_trend_sample_is_the_average_of_the_online_computers()
    {
        var tenant = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        await AddComputerAsync(tenant, ComputerStatus.Online, 20, now);
        await AddComputerAsync(tenant, ComputerStatus.Online, 40, now);
        // The offline computer is left out of the average. CPU averages (20 + 40) / 2 = 30, and
        // RAM averages (10 + 20) / 2 = 15.
        await AddComputerAsync(tenant, ComputerStatus.Offline, 100, now.AddHours(-1));

        await RunAsync(new FleetTrendSamplerService(_scopes, NullLogger<FleetTrendSamplerService>.Instance), now);

        var point = Assert.Single(database.Services.GetRequiredService<IFleetTrendStore>().GetRecent(tenant));
        Assert.Equal((30f, 15f), (point.AvgCpuPct, point.AvgRamPct));
    }

    [Fact]
    public async Task A_rule_breach_raises_one_alert_and_its_end_resolves_it()
    {
        var tenant = Guid.NewGuid();
        var computer = await AddComputerAsync(tenant, ComputerStatus.Online, 95, DateTimeOffset.UtcNow);
        await database.With<IAlertRepository, bool>(async r =>
        {
            await r.AddRuleAsync(new AlertRule { TenantId = tenant, Metric = AlertMetrics.CpuPct, Comparator = ">=", Threshold = 90 });
            return true;
        });
        var engine = new AlertRuleEngine(_scopes, NullLogger<AlertRuleEngine>.Instance);

        await RunAsync(engine, DateTimeOffset.UtcNow);
        // A second pass over the same breach must not raise a second alert.
        await RunAsync(engine, DateTimeOffset.UtcNow);
        var raised = Assert.Single(await database.With<IAlertRepository, IReadOnlyList<AlertDto>>(r => r.ListRecentAsync(tenant, 10)));

        await database.With<VelriNorDbContext, int>(async db =>
        {
            (await db.Computers.FindAsync(computer.Id))!.LastCpuPct = 10;
            return await db.SaveChangesAsync();
        });
        await RunAsync(engine, DateTimeOffset.UtcNow);

        var alert = await database.With<VelriNorDbContext, Alert?>(db => db.Alerts.FindAsync(raised.Id).AsTask());
        Assert.NotNull(alert!.ResolvedAt);
        Assert.Equal("warning", alert.Severity);
    }

    [Fact]
    public async Task A_scheduled_task_gets_its_next_run_and_a_due_one_is_run()
    {
        var task = new ScheduledTask { TenantId = PostgresDatabase.TenantId, Name = "nightly", CronExpression = "0 3 * * *", TaskType = "none" };
        await database.With<VelriNorDbContext, int>(db => { db.ScheduledTasks.Add(task); return db.SaveChangesAsync(); });
        var runner = new ScheduledTaskRunner(_scopes, NullLogger<ScheduledTaskRunner>.Instance);
        // At 01:00 UTC, the cron expression "0 3 * * *" next falls due at 03:00 the same day.
        var now = new DateTimeOffset(2026, 12, 13, 1, 0, 0, TimeSpan.Zero);

        await RunAsync(runner, now);
        var scheduled = await database.With<VelriNorDbContext, ScheduledTask?>(db => db.ScheduledTasks.FindAsync(task.Id).AsTask());
        Assert.Equal(new DateTimeOffset(2026, 12, 13, 3, 0, 0, TimeSpan.Zero), scheduled!.NextRunAt);

        // At exactly 03:00 the task is due, so the pass records the run and moves the next run to
        // 03:00 the following day.
        await RunAsync(runner, now.AddHours(3));
        var ran = await database.With<VelriNorDbContext, ScheduledTask?>(async db =>
        {
            // Clearing the tracker makes FindAsync reload the row instead of returning an already
            // tracked entity.
            db.ChangeTracker.Clear();
            return await db.ScheduledTasks.FindAsync(task.Id);
        });
        Assert.Equal((now.AddHours(3), new DateTimeOffset(2026, 12, 14, 3, 0, 0, TimeSpan.Zero)), (ran!.LastRunAt, ran.NextRunAt));
    }

    [Fact]
    public async Task Maintenance_writes_a_scheduled_backup_and_runs_retention_once_a_day()
    {
        await database.With<IServerSettingsStore, ServerSetting>(s => s.UpdateAsync(row => row.BackupScheduleEnabled = true));
        var service = new ServerMaintenanceService(_scopes, NullLogger<ServerMaintenanceService>.Instance);
        // Truncated to whole seconds, so the stored retention time compares equal after the round
        // trip.
        var now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        await RunAsync(service, now);
        // A second pass five minutes later must neither write another backup nor move the
        // retention time.
        await RunAsync(service, now.AddMinutes(5));

        var backup = Assert.Single(await database.With<IDatabaseMaintenance, IReadOnlyList<BackupFileInfo>>(m => Task.FromResult(m.ListBackups())));
        Assert.True(File.Exists(Path.Combine(database.DataDirectory, "backups", backup.FileName)));
        var settings = await database.With<IServerSettingsStore, ServerSetting>(s => s.GetAsync());
        Assert.Equal(now, settings.LastRetentionRunAt);
        Assert.NotNull(settings.LastBackupStatus);
    }
}
