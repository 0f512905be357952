/*
 * Reads and updates scheduled tasks through the EF Core context. Two queries select enabled tasks:
 * those whose next run time has arrived, and those with no next run time yet. SetNextRunAsync
 * fills in a missing next run time with a conditional raw SQL update, while MarkRunAsync loads the
 * tracked entity and saves both timestamps.
 */
using VelriNor.Server.Application.Deployments;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace VelriNor.Server.Infrastructure.Deployments;

public class ScheduledTaskRepository : IScheduledTaskRepository
{
    private readonly VelriNorDbContext _db;
    public ScheduledTaskRepository(VelriNorDbContext db) { _db = db; }

    public async Task<IReadOnlyList<ScheduledTask>> GetDueTasksAsync(DateTimeOffset now, CancellationToken ct = default)
        => await _db.ScheduledTasks
            .Where(t => t.IsEnabled && t.NextRunAt != null && t.NextRunAt <= now)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<ScheduledTask>> GetUnscheduledTasksAsync(CancellationToken ct = default)
        => await _db.ScheduledTasks
            .Where(t => t.IsEnabled && t.NextRunAt == null)
            .ToListAsync(ct);

    /// <summary>
    /// The "next_run_at IS NULL" guard leaves an existing next run time untouched; in that case
    /// zero rows change and no error is raised.
    /// </summary>
    public async Task SetNextRunAsync(Guid taskId, DateTimeOffset nextRunAt, CancellationToken ct = default)
        => await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE scheduled_tasks SET next_run_at = {nextRunAt} WHERE id = {taskId} AND next_run_at IS NULL",
            ct);

    public async Task MarkRunAsync(Guid taskId, DateTimeOffset ranAt, DateTimeOffset nextRunAt, CancellationToken ct = default)
    {
        var task = await _db.ScheduledTasks.FirstOrDefaultAsync(t => t.Id == taskId, ct);
        // An unknown task id is ignored silently.
        if (task is null) return;
        task.LastRunAt = ranAt;
        task.NextRunAt = nextRunAt;
        await _db.SaveChangesAsync(ct);
    }
}
