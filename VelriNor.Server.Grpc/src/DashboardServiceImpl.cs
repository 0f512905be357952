/*
 * Serves dashboard data for the caller's tenant over gRPC. GetSummary takes the online, offline
 * and total counts from a mediator query. It then adds an active-session count built from the
 * tenant's computer ids and from every registered relay source. GetFleetTrend turns the tenant's
 * trend points into Unix-millisecond samples.
 */
using VelriNor.Server.Application.Computers;
using VelriNor.Server.Application.Sessions;
using VelriNor.Shared.Contracts.Grpc;
using Grpc.Core;
using MediatR;
using Microsoft.AspNetCore.Authorization;

namespace VelriNor.Server.Grpc;

[Authorize]
public class DashboardServiceImpl : DashboardService.DashboardServiceBase
{
    private readonly IMediator _mediator;
    /// <summary>
    /// Several relay sources can be registered, and the active-session total adds up the matches
    /// from each one.
    /// </summary>
    private readonly IEnumerable<IActiveRelaySource> _relaySources;
    private readonly IComputerRepository _computers;

    public DashboardServiceImpl(
        IMediator mediator,
        IEnumerable<IActiveRelaySource> relaySources,
        IComputerRepository computers)
    {
        _mediator = mediator;
        _relaySources = relaySources;
        _computers = computers;
    }

    public override async Task<DashboardSummary> GetSummary(
        GetSummaryRequest request, ServerCallContext context)
    {
        var tenantId = OperatorContext.TenantId(context);
        var summary = await _mediator.Send(new DashboardSummaryQuery(tenantId));

        // Active relay ids are fleet-wide; count only this tenant's computers.
        // One tenant query per call, compared case-insensitively against the relays' ids.
        var tenantComputers = await _computers.ListAsync(tenantId, context.CancellationToken);
        // Ids are turned into strings to match what the relays report, and the case-insensitive
        // set means letter case in a Guid does not stop a match.
        var tenantComputerIds = tenantComputers
            .Select(c => c.Id.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Suppose one source reports A, B and X and another reports A, where A and B belong to
        // this tenant. The count is then 3, so a computer active on two sources is counted twice.
        var activeSessions = _relaySources
            .Sum(s => s.ActiveComputerIds().Count(tenantComputerIds.Contains));

        return new DashboardSummary
        {
            OnlineCount = summary.OnlineCount,
            OfflineCount = summary.OfflineCount,
            TotalCount = summary.TotalCount,
            ActiveSessions = activeSessions,
        };
    }

    public override async Task<FleetTrendResponse> GetFleetTrend(
        GetFleetTrendRequest request, ServerCallContext context)
    {
        var points = await _mediator.Send(new GetFleetTrendQuery(OperatorContext.TenantId(context)));
        var response = new FleetTrendResponse();
        // Points keep the order the query returned, and each timestamp becomes Unix milliseconds.
        response.Points.AddRange(points.Select(p => new FleetTrendPoint
        {
            TimestampUnixMs = p.Timestamp.ToUnixTimeMilliseconds(),
            AvgCpuPct = p.AvgCpuPct,
            AvgRamPct = p.AvgRamPct,
        }));
        return response;
    }
}
