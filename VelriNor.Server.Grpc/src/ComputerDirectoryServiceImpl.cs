/*
 * Serves the computer directory over gRPC through three calls: a tenant's computer list, a live
 * feed of computer updates, and one computer's hardware and software detail. Each call first
 * passes the operator's call context to OperatorContext.RequirePermission with "computers.view",
 * then reads the tenant id from that same context. The list and detail calls send mediator
 * queries, and the live feed reads from the shared event stream. Every computer summary goes
 * through ToSummary, so all three calls map it into contract messages the same way.
 */
using Grpc.Core;
using VelriNor.Server.Application.Computers;
using VelriNor.Shared.Contracts.Grpc;
using MediatR;
using Microsoft.AspNetCore.Authorization;

namespace VelriNor.Server.Grpc;

// Every RPC here is constrained to the authenticated operator's tenant, so one
// BRADANEX cannot list, stream, or inspect another BRADANEX's computers.
[Authorize]
public class ComputerDirectoryServiceImpl : ComputerDirectoryService.ComputerDirectoryServiceBase
{
    private readonly IMediator _mediator;
    private readonly IComputerEventStream _eventStream;

    public ComputerDirectoryServiceImpl(IMediator mediator, IComputerEventStream eventStream)
    {
        _mediator = mediator;
        _eventStream = eventStream;
    }

    public override async Task<ListComputersResponse> ListComputers(
        ListComputersRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "computers.view");
        var tenantId = OperatorContext.TenantId(context);
        var computers = await _mediator.Send(new ListComputersQuery(tenantId));
        var response = new ListComputersResponse();
        response.Computers.AddRange(computers.Select(ToSummary));
        return response;
    }

    public override async Task WatchComputerEvents(
        WatchComputerEventsRequest request,
        IServerStreamWriter<ComputerEvent> responseStream,
        ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "computers.view");
        var tenantId = OperatorContext.TenantId(context);
        // The loop receives every computer's events and drops other tenants' events below. It runs
        // until the subscription ends or the call's cancellation token fires.
        await foreach (var summary in _eventStream.Subscribe(context.CancellationToken))
        {
            // The event stream is fleet-wide; only forward this tenant's events.
            if (summary.TenantId != tenantId) continue;
            await responseStream.WriteAsync(new ComputerEvent { Computer = ToSummary(summary) },
                context.CancellationToken);
        }
    }

    public override async Task<ComputerDetailResponse> GetComputerDetail(
        GetComputerDetailRequest request, ServerCallContext context)
    {
        OperatorContext.RequirePermission(context, "computers.view");
        // The request id is parsed before the tenant lookup, and "computer_id" is the field name
        // passed along with it.
        var computerId = OperatorContext.ParseId(request.ComputerId, "computer_id");
        var tenantId = OperatorContext.TenantId(context);
        // The query is given both the computer id and the tenant id. A null result becomes a
        // NotFound status rather than an empty response.
        var detail = await _mediator.Send(new GetComputerDetailQuery(computerId, tenantId))
            ?? throw new RpcException(new Status(StatusCode.NotFound, "Computer not found."));
        var response = new ComputerDetailResponse
        {
            Summary = ToSummary(detail.Summary),
            Hardware = new HardwareInfo
            {
                CpuModel = detail.CpuModel ?? string.Empty,
                CpuCores = detail.CpuCores,
                RamTotalMb = detail.RamTotalMb,
                Gpu = detail.Gpu ?? string.Empty,
            }
        };
        // Disk and software lists are copied one to one. An empty list in the detail gives an
        // empty repeated field.
        response.Hardware.Disks.AddRange(detail.Disks.Select(d => new DiskInfo
        {
            Name = d.Name, SizeGb = d.SizeGb, FreeGb = d.FreeGb
        }));
        response.Software.AddRange(detail.Software.Select(s => new SoftwareEntry
        {
            Name = s.Name,
            Version = s.Version ?? string.Empty,
            Publisher = s.Publisher ?? string.Empty,
            InstalledDate = s.InstalledAt?.ToString("yyyy-MM-dd") ?? string.Empty,
        }));
        return response;
    }

    /// <summary>
    /// Null optional strings become empty because protobuf string fields cannot hold null. The
    /// status enum name is lowercased, so a member named Online would be sent as "online". A
    /// missing last-seen time becomes 0.
    /// </summary>
    private static ComputerSummary ToSummary(ComputerSummaryDto dto) => new()
    {
        ComputerId = dto.ComputerId.ToString(),
        Hostname = dto.Hostname,
        Status = dto.Status.ToString().ToLowerInvariant(),
        OsName = dto.OsName ?? string.Empty,
        OsVersion = dto.OsVersion ?? string.Empty,
        AgentVersion = dto.AgentVersion,
        LastSeenUnixMs = dto.LastSeenAt?.ToUnixTimeMilliseconds() ?? 0,
        CpuPct = dto.CpuPct,
        RamPct = dto.RamPct,
        IpAddress = dto.IpAddress ?? string.Empty,
    };
}
