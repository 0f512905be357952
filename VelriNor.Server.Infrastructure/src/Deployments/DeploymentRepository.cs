/*
 * Stores software deployments with one target row per computer, builds tenant-wide summaries,
 * hands agents their queued jobs, and records how each target progresses. Statuses are plain
 * strings compared literally: MarkTargetRunningAsync moves a "queued" row to "running",
 * UpdateTargetProgressAsync and UpdateTargetStatusAsync write whatever status they are given, and
 * ListSummariesAsync counts only the names it knows. Once a target leaves "queued", it no longer
 * appears in ListQueuedJobsAsync. Package rows are stored separately and joined in by id wherever
 * a deployment references one.
 */
using VelriNor.Server.Application.Deployments;
using VelriNor.Server.Domain;
using VelriNor.Server.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace VelriNor.Server.Infrastructure.Deployments;

/// <summary>Drafts, target tracking, and queued-job reads for software deployments.</summary>
public class DeploymentRepository(VelriNorDbContext db) : IDeploymentRepository
{
    /// <summary>
    /// Upper bound on the characters kept from a target's last output line in summaries; longer
    /// lines are cut with no marker.
    /// </summary>
    private const int MaxTargetMessageLength = 300;

    public async Task AddAsync(Deployment deployment, IReadOnlyList<Guid> computerIds, CancellationToken ct = default)
    {
        // The deployment and all its target rows are added before the single SaveChangesAsync, so
        // they are written in one save; an empty computerIds list stores a deployment with no
        // targets.
        db.Deployments.Add(deployment);
        foreach (var computerId in computerIds)
            db.DeploymentTargets.Add(new DeploymentTarget { DeploymentId = deployment.Id, ComputerId = computerId });
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<DeploymentSummaryDto>> ListSummariesAsync(Guid tenantId, CancellationToken ct = default)
    {
        // A tenant with no deployments yields an empty result, though the next two queries still
        // run with empty id lists.
        var deployments = await db.Deployments
            .Where(d => d.TenantId == tenantId)
            .OrderByDescending(d => d.CreatedAt)
            .ToListAsync(ct);

        var deploymentIds = deployments.Select(d => d.Id).ToList();
        // Left join, so a target whose computer row is missing keeps a null hostname, later
        // replaced by the computer id string.
        var targets = await db.DeploymentTargets
            .Where(t => deploymentIds.Contains(t.DeploymentId))
            .GroupJoin(db.Computers, t => t.ComputerId, c => c.Id, (t, computers) => new { t, computers })
            .SelectMany(
                x => x.computers.DefaultIfEmpty(),
                (x, c) => new { Target = x.t, Hostname = c == null ? null : c.Hostname })
            .ToListAsync(ct);

        // Deployments without a package are skipped and repeated package ids collapse, so each
        // file name is fetched once.
        var packageIds = deployments.Where(d => d.PackageId.HasValue).Select(d => d.PackageId!.Value).Distinct().ToList();
        var packageNames = await db.DeploymentPackages
            .Where(p => packageIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.FileName, ct);

        return deployments.Select(d =>
        {
            var forThis = targets.Where(t => t.Target.DeploymentId == d.Id).ToList();
            // Running adds three statuses together, and any other status is listed in Targets but
            // counted nowhere; for example, targets queued, installing, failed and "paused" give
            // Queued 1, Running 1, Failed 1, Succeeded 0 and four listed targets.
            return new DeploymentSummaryDto(
                d.Id,
                d.Name,
                d.CreatedAt,
                Queued: forThis.Count(t => t.Target.Status == "queued"),
                Running: forThis.Count(t => t.Target.Status is "running" or "downloading" or "installing"),
                Succeeded: forThis.Count(t => t.Target.Status == "succeeded"),
                Failed: forThis.Count(t => t.Target.Status == "failed"),
                Targets: forThis.Select(t => new DeploymentTargetDto(
                        t.Target.ComputerId,
                        t.Hostname ?? t.Target.ComputerId.ToString(),
                        t.Target.Status,
                        t.Target.ExitCode,
                        ShortMessage(t.Target.ResultMessage)))
                    .OrderBy(t => t.Hostname, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                PackageFileName: d.PackageId.HasValue ? packageNames.GetValueOrDefault(d.PackageId.Value) : null);
        }).ToList();
    }

    private static string? ShortMessage(string? output)
    {
        // Splits on '\n', drops blank lines and trims the rest, so "ok\r\nerror: x\n\n" gives
        // "error: x"; null or all-blank output gives null.
        var lastLine = output?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        if (lastLine is null) return null;
        // A 450-character last line keeps only its first 300 characters.
        return lastLine.Length <= MaxTargetMessageLength ? lastLine : lastLine[..MaxTargetMessageLength];
    }

    /// <summary>Records an agent's result.</summary>
    public async Task UpdateTargetStatusAsync(
        Guid deploymentId,
        Guid computerId,
        string status,
        string? resultMessage,
        int? exitCode = null,
        CancellationToken ct = default)
    {
        // A result for a deployment and computer pair with no target row is silently dropped.
        var target = await db.DeploymentTargets.FirstOrDefaultAsync(t => t.DeploymentId == deploymentId && t.ComputerId == computerId, ct);
        if (target is null) return;

        // Message and exit code are overwritten even when null, clearing earlier values.
        target.Status = status;
        target.ResultMessage = resultMessage;
        target.ExitCode = exitCode;
        target.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Sets a transient status ("downloading"/"installing") and stamps <see cref="DeploymentTarget.UpdatedAt"/>
    /// in a single update statement.
    /// </summary>
    public async Task UpdateTargetProgressAsync(Guid deploymentId, Guid computerId, string status, CancellationToken ct = default)
    {
        // The update runs in the database without loading or tracking the row; an unmatched pair
        // updates zero rows and raises no error.
        var now = DateTimeOffset.UtcNow;
        await db.DeploymentTargets
            .Where(t => t.DeploymentId == deploymentId && t.ComputerId == computerId)
            .ExecuteUpdateAsync(up => up.SetProperty(t => t.Status, status).SetProperty(t => t.UpdatedAt, now), ct);
    }

    /// <summary>All not-yet-finished work assigned to the computer whose agent is <paramref name="computerId"/>.</summary>
    public async Task<IReadOnlyList<DeploymentJobDto>> ListQueuedJobsAsync(Guid computerId, CancellationToken ct = default)
    {
        // Inner join to deployments, then a left join to packages, so a deployment without a
        // package still yields a job.
        var jobs = await db.DeploymentTargets
            .Where(t => t.ComputerId == computerId && t.Status == "queued")
            .Join(db.Deployments, t => t.DeploymentId, d => d.Id, (t, d) => d)
            .GroupJoin(db.DeploymentPackages, d => d.PackageId, p => (Guid?)p.Id, (d, packages) => new { d, packages })
            .SelectMany(
                x => x.packages.DefaultIfEmpty(),
                (x, p) => new { x.d.Id, x.d.PackageContent, x.d.PackageType, x.d.Arguments, Package = p })
            .ToListAsync(ct);

        return jobs.Select(r =>
        {
            var p = r.Package;
            // Without a package, the package fields are null, size is 0, and Arguments is also
            // left out.
            return p == null
                ? new DeploymentJobDto(r.Id.ToString(), r.PackageContent, r.PackageType, null, null, null, null, 0)
                : new DeploymentJobDto(r.Id.ToString(), r.PackageContent, r.PackageType, p.Id.ToString(), p.FileName, p.Sha256, r.Arguments, p.SizeBytes);
        }).ToList();
    }

    public async Task MarkTargetRunningAsync(Guid deploymentId, Guid computerId, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // The "queued" condition makes this a one-way claim: repeated calls, or calls after the
        // target moved on, change zero rows.
        await db.DeploymentTargets
            .Where(x => x.DeploymentId == deploymentId && x.ComputerId == computerId && x.Status == "queued")
            .ExecuteUpdateAsync(up => up.SetProperty(x => x.Status, "running").SetProperty(x => x.UpdatedAt, now), ct);
    }

    // ---- Packages -------------------------------------------------------------

    public async Task AddPackageAsync(DeploymentPackage package, CancellationToken ct = default)
    {
        // Saved on its own, independent of any deployment that later references it.
        db.DeploymentPackages.Add(package);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns null when no package has this id.
    /// </summary>
    public Task<DeploymentPackage?> FindPackageAsync(Guid packageId, CancellationToken ct = default) =>
        db.DeploymentPackages.FirstOrDefaultAsync(p => p.Id == packageId, ct);

    /// <summary>Every target status assigned to this computer for deployments referencing <paramref name="packageId"/>.</summary>
    public async Task<IReadOnlyList<string>> ListTargetStatusesForPackageAsync(Guid packageId, Guid computerId, CancellationToken ct = default) =>
        await db.DeploymentTargets
            .Join(db.Deployments, t => t.DeploymentId, d => d.Id, (t, d) => new { t, d })
            .Where(x => x.d.PackageId == packageId && x.t.ComputerId == computerId)
            .Select(x => x.t.Status)
            .ToListAsync(ct);
}
