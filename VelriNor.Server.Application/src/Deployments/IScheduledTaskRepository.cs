namespace VelriNor.Server.Application.Deployments;

using VelriNor.Server.Domain;

/// <summary>
/// Scheduled-task queries — deliberately not <see cref="IDeploymentRepository"/>: a recurring task
/// is not a <see cref="Deployment"/>, and the background scheduler has no
/// tenant/user context to scope a per-request repository with.
/// </summary>
public interface IScheduledTaskRepository
{
    /// <summary>
    /// now is passed in rather than read from a clock, so the due cut-off follows the caller's
    /// time.
    /// </summary>
    Task<IReadOnlyList<ScheduledTask>> GetDueTasksAsync(DateTimeOffset now, CancellationToken ct = default);
    /// <summary>
    /// Tasks with no next run yet; the scheduler gives each one through SetNextRunAsync.
    /// </summary>
    Task<IReadOnlyList<ScheduledTask>> GetUnscheduledTasksAsync(CancellationToken ct = default);
    /// <summary>
    /// Stores the run time and the next run time in one call.
    /// </summary>
    Task MarkRunAsync(Guid taskId, DateTimeOffset ranAt, DateTimeOffset nextRunAt, CancellationToken ct = default);
    Task SetNextRunAsync(Guid taskId, DateTimeOffset nextRunAt, CancellationToken ct = default);
}
