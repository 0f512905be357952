using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.Deployments;
using VelriNor.Shared.Contracts.Grpc;
using Grpc.Core;
using MediatR;
using Microsoft.AspNetCore.Authorization;

namespace VelriNor.Server.Grpc;

public class DeploymentServiceImpl : DeploymentService.DeploymentServiceBase
{
    private readonly IMediator _mediator;
    private readonly IDeploymentNotifier _notifier;
    private readonly IDeploymentRepository _repo;

    public DeploymentServiceImpl(
        IMediator mediator,
        IDeploymentNotifier notifier,
        IDeploymentRepository repository)
    {
        _mediator = mediator;
        _notifier = notifier;
        _repo = repository;
    }

    [Authorize]
    public override async Task<CreateDeploymentResponse> CreateDeployment(
        CreateDeploymentRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "deployments.execute");
        var tenantId = OperatorContext.TenantId(context);
        var operatorId = OperatorContext.UserId(context);
        var ids = request.ComputerIds.Select(id => OperatorContext.ParseId(id, "computer_ids")).ToList();
        Guid? packageId = string.IsNullOrEmpty(request.PackageId)
            ? null : OperatorContext.ParseId(request.PackageId, "package_id");
        try
        {
            var id = await _mediator.Send(new CreateDeploymentCommand(
                request.Name, request.PackageType, request.Script, ids,
                tenantId, operatorId, packageId, request.Arguments));
            return new CreateDeploymentResponse { DeploymentId = id.ToString() };
        }
        catch (KeyNotFoundException ex) { throw new RpcException(new Status(StatusCode.NotFound, ex.Message)); }
    }

    [Authorize]
    public override async Task<UploadPackageResponse> UploadPackage(
        IAsyncStreamReader<PackageChunk> requestStream, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "deployments.execute");
        var ct = context.CancellationToken;
        if (!await requestStream.MoveNext(ct))
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Empty upload."));
        var first = requestStream.Current;

        try
        {
            var result = await _mediator.Send(new UploadPackageCommand(
                OperatorContext.TenantId(context),
                OperatorContext.UserId(context),
                first.FileName,
                first.SizeBytes,
                ReadContentAsync(first, requestStream, ct)), ct);

            return new UploadPackageResponse
            {
                PackageId = result.PackageId.ToString(),
                Sha256 = result.Sha256,
                SizeBytes = result.SizeBytes,
                FileName = result.FileName
            };
        }
        catch (ArgumentException ex) { throw new RpcException(new Status(StatusCode.InvalidArgument, ex.Message)); }
    }

    private static async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadContentAsync(
        PackageChunk first,
        IAsyncStreamReader<PackageChunk> requestStream,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        if (!first.Data.IsEmpty) yield return first.Data.Memory;
        while (await requestStream.MoveNext(ct))
        {
            if (!requestStream.Current.Data.IsEmpty) yield return requestStream.Current.Data.Memory;
        }
    }

    [Authorize]
    public override async Task<ListDeploymentsResponse> ListDeployments(
        ListDeploymentsRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "computers.view");
        var tenantId = OperatorContext.TenantId(context);
        var summaries = await _mediator.Send(new ListDeploymentsQuery(tenantId), context.CancellationToken);

        var response = new ListDeploymentsResponse();
        response.Deployments.AddRange(summaries.Select(s =>
        {
            var d = new Shared.Contracts.Grpc.DeploymentSummary
            {
                DeploymentId = s.DeploymentId.ToString(),
                Name = s.Name,
                CreatedAtUnixMs = s.CreatedAt.ToUnixTimeMilliseconds(),
                QueuedCount = s.Queued,
                RunningCount = s.Running,
                SucceededCount = s.Succeeded,
                FailedCount = s.Failed
            };
            d.PackageFileName = s.PackageFileName ?? string.Empty;
            d.Targets.AddRange((s.Targets ?? Array.Empty<DeploymentTargetDto>()).Select(t => new DeploymentTargetStatus
            {
                ComputerId = t.ComputerId.ToString(),
                Hostname = t.Hostname,
                Status = t.Status,
                ExitCode = t.ExitCode ?? 0,
                HasExitCode = t.ExitCode.HasValue,
                Message = t.Message ?? string.Empty
            }));
            return d;
        }));
        return response;
    }

    public override async Task WatchDeployments(
        WatchDeploymentsRequest request,
        IServerStreamWriter<DeploymentJob> responseStream,
        ServerCallContext context)
    {
        if (!Guid.TryParse(request.ComputerId, out var computerId) ||
            !await _mediator.Send(new ValidateAgentTokenQuery(computerId, request.AgentToken)))
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Invalid agent token or unknown computer."));

        var ct = context.CancellationToken;
        var dispatched = new HashSet<string>();

        async Task DispatchAsync(DeploymentJobDto job)
        {
            if (!dispatched.Add(job.DeploymentId)) return;

            await responseStream.WriteAsync(new DeploymentJob
            {
                DeploymentId = job.DeploymentId,
                Script = job.Script,
                PackageType = job.PackageType,
                PackageId = job.PackageId ?? string.Empty,
                FileName = job.FileName ?? string.Empty,
                Sha256 = job.Sha256 ?? string.Empty,
                Arguments = job.Arguments ?? string.Empty,
                SizeBytes = job.SizeBytes
            }, ct);

            if (Guid.TryParse(job.DeploymentId, out var depId))
                await _repo.MarkTargetRunningAsync(depId, computerId, ct);
        }

        await using var live = _notifier.Subscribe(computerId.ToString(), ct).GetAsyncEnumerator(ct);

        var nextLive = live.MoveNextAsync();

        foreach (var job in await _repo.ListQueuedJobsAsync(computerId, ct))
            await DispatchAsync(job);

        while (await nextLive)
        {
            await DispatchAsync(live.Current);
            nextLive = live.MoveNextAsync();
        }
    }

    public override async Task<Ack> ReportDeploymentResult(
        DeploymentResult request, ServerCallContext context)
    {
        if (!Guid.TryParse(request.ComputerId, out var computerId) ||
            !await _mediator.Send(new ValidateAgentTokenQuery(computerId, request.AgentToken)))
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Invalid agent token."));

        await _mediator.Send(new ReportDeploymentResultCommand(
            OperatorContext.ParseId(request.DeploymentId, "deployment_id"), computerId,
            request.Succeeded, request.Output, request.ExitCode, request.Status));

        return new Ack { Success = true };
    }
}
