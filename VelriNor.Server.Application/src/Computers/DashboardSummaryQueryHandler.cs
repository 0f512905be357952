/*
 * Serves one tenant's dashboard machine counts by fetching all three figures from the computer
 * repository in a single call.
 */
using MediatR;

namespace VelriNor.Server.Application.Computers;

public class DashboardSummaryQueryHandler : IRequestHandler<DashboardSummaryQuery, DashboardSummaryDto>
{
    private IComputerRepository _computers;

    public DashboardSummaryQueryHandler(IComputerRepository computers)
    {
        _computers = computers;
    }

    public async Task<DashboardSummaryDto> Handle(DashboardSummaryQuery request, CancellationToken ct)
    {
        // The tuple is positional, so the online, offline, total order must line up with the
        // record's constructor below.
        var (online, offline, total) = await _computers.GetStatusCountsAsync(request.TenantId, ct);
        return new DashboardSummaryDto(online, offline, total);
    }
}
