namespace VelriNor.Server.Application.Deployments;

using VelriNor.Server.Domain;

/// <summary>
/// Mixes tenant-scoped listing with per-computer calls that carry no tenant id, since agent-side
/// calls identify a computer alone.
/// </summary>
public interface IDeploymentRepository
{
    /// <summary>
    /// The deployment and its target computers are added in one call.
    /// </summary>
    Task AddAsync(Deployment deployment, IReadOnlyList<Guid> computerIds, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentSummaryDto>> ListSummariesAsync(Guid tenantId, CancellationToken ct = default);
    /// <summary>
    /// exitCode is optional and comes after resultMessage; progress without a result goes through
    /// UpdateTargetProgressAsync.
    /// </summary>
    Task UpdateTargetStatusAsync(Guid deploymentId, Guid computerId, string status, string? resultMessage, int? exitCode = null, CancellationToken ct = default);

    /// <summary>Records an in-flight status for one target.</summary>
    Task UpdateTargetProgressAsync(Guid deploymentId, Guid computerId, string status, CancellationToken ct = default);

    /// <summary>Queued (un-started) one-time jobs for one computer.</summary>
    Task<IReadOnlyList<DeploymentJobDto>> ListQueuedJobsAsync(Guid computerId, CancellationToken ct = default);

    /// <summary>Marks one target as running (delivered to the agent).</summary>
    Task MarkTargetRunningAsync(Guid deploymentId, Guid computerId, CancellationToken ct = default);

    /// <summary>Records an uploaded package's metadata (the bytes are the <see cref="IPackageFileStore"/>'s job).</summary>
    Task AddPackageAsync(DeploymentPackage package, CancellationToken ct = default);

    /// <summary>
    /// Takes no tenant id, and returns null when no package has this id.
    /// </summary>
    Task<DeploymentPackage?> FindPackageAsync(Guid packageId, CancellationToken ct = default);

    /// <summary>The statuses a computer has reported for jobs of this package.</summary>
    Task<IReadOnlyList<string>> ListTargetStatusesForPackageAsync(Guid packageId, Guid computerId, CancellationToken ct = default);
}
