/*
 * Handles a MediatR command in which a computer reports on one deployment target. A report that
 * carries a progress status only updates that target's progress and then stops. Any other report
 * is final: the target is marked succeeded or failed, with its output and exit code, and an audit
 * entry is written under the computer's tenant. The status update happens before the computer
 * lookup, so the result is stored even when the computer cannot be found.
 */
using VelriNor.Server.Application.Auditing;
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Domain;
using MediatR;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNor.Server.Application.Deployments;

public record ReportDeploymentResultCommand(
    Guid DeploymentId,
    Guid ComputerId,
    bool Succeeded,
    string Output,
    int ExitCode,
    string? ProgressStatus = null) : IRequest;

public class ReportDeploymentResultCommandHandler : IRequestHandler<ReportDeploymentResultCommand>
{
    private readonly IDeploymentRepository _repository;
    private readonly IComputerRepository _computerRepository;
    private readonly IAuditLogger _auditLogger;

    public ReportDeploymentResultCommandHandler(
        IDeploymentRepository repository,
        IComputerRepository computerRepository,
        IAuditLogger auditLogger)
    {
        _repository = repository;
        _computerRepository = computerRepository;
        _auditLogger = auditLogger;
    }

    public async Task Handle(ReportDeploymentResultCommand request, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(request.ProgressStatus))
        {
            // Any other non-empty progress value is dropped without a write, yet it still ends
            // handling before a final status is set.
            if (request.ProgressStatus is "downloading" or "installing")
            {
                await _repository.UpdateTargetProgressAsync(
                    request.DeploymentId, request.ComputerId, request.ProgressStatus, ct);
            }
            return;
        }

        var status = request.Succeeded ? "succeeded" : "failed";

        await _repository.UpdateTargetStatusAsync(
            request.DeploymentId, request.ComputerId, status,
            request.Output, request.ExitCode, ct);

        var computer = await _computerRepository.FindByIdAsync(request.ComputerId, ct);
        // An unknown computer means no audit entry, because the tenant id comes only from the
        // computer record.
        if (computer is not null)
        {
            await _auditLogger.LogAsync(
                computer.TenantId, null, "deployment.result", "deployment", request.DeploymentId,
                new { ComputerId = request.ComputerId, request.Succeeded, request.ExitCode }, ct);
        }
    }
}
