using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Domain;
using MediatR;

namespace VelriNor.Server.Application.Deployments;

/// <summary>
/// Creates a deployment of a script, or of an uploaded package, to computers of the tenant.
/// Returns the new deployment's id.
/// </summary>
public record CreateDeploymentCommand(
    string Name,
    string PackageType,
    string Script,
    IReadOnlyList<Guid> ComputerIds,
    Guid TenantId,
    Guid ActorUserId,
    Guid? PackageId = null,
    string? Arguments = null) : IRequest<Guid>;

/// <summary>
/// Checks that every target and the package belong to the tenant, stores the deployment with one
/// queued target per computer, audits it, and pushes the job to the agents that are watching.
/// </summary>
public class CreateDeploymentCommandHandler(
    IDeploymentRepository repository,
    IComputerRepository computers,
    IDeploymentNotifier notifier,
    IAuditLogger auditLogger) : IRequestHandler<CreateDeploymentCommand, Guid>
{
    public async Task<Guid> Handle(CreateDeploymentCommand request, CancellationToken ct)
    {
        List<Guid> computerIds = [.. request.ComputerIds.Distinct()];
        if (await computers.CountInTenantAsync(request.TenantId, computerIds, ct) != computerIds.Count)
            throw new KeyNotFoundException("One or more target computers were not found.");

        DeploymentPackage? package = null;
        if (request.PackageId is { } packageId)
        {
            package = await repository.FindPackageAsync(packageId, ct);
            // A package of another tenant is reported exactly like a missing one.
            if (package is null || package.TenantId != request.TenantId)
                throw new KeyNotFoundException("Package not found.");
        }

        var arguments = string.IsNullOrEmpty(request.Arguments) ? null : request.Arguments;
        var deployment = new Deployment
        {
            TenantId = request.TenantId,
            Name = request.Name,
            PackageType = request.PackageType,
            PackageContent = request.Script,
            PackageId = package?.Id,
            Arguments = arguments,
            CreatedBy = request.ActorUserId,
        };
        await repository.AddAsync(deployment, computerIds, ct);

        await auditLogger.LogAsync(request.TenantId, request.ActorUserId, "deployment.create", "deployment", deployment.Id,
            new { deployment.Name, deployment.PackageType, packageId = package?.Id, targets = computerIds.Count }, ct);

        // The same shape IDeploymentRepository.ListQueuedJobsAsync gives an agent that connects later.
        var job = package is null
            ? new DeploymentJobDto(deployment.Id.ToString(), request.Script, request.PackageType, null, null, null, null, 0)
            : new DeploymentJobDto(deployment.Id.ToString(), request.Script, request.PackageType,
                package.Id.ToString(), package.FileName, package.Sha256, arguments, package.SizeBytes);
        foreach (var computerId in computerIds)
            notifier.Notify(computerId.ToString(), job);

        return deployment.Id;
    }
}
