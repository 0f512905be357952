/*
 * Lists a tenant's computers as summary DTOs, converting each entity with the same FromEntity
 * mapping the heartbeat handler publishes.
 */
using MediatR;

namespace VelriNor.Server.Application.Computers;

public record FleetTrendPointDto(DateTimeOffset Timestamp, float AvgCpuPct, float AvgRamPct);

public record ListComputersQuery(Guid TenantId) : IRequest<IReadOnlyList<ComputerSummaryDto>>;

public class ListComputersQueryHandler : IRequestHandler<ListComputersQuery, IReadOnlyList<ComputerSummaryDto>>
{
    private readonly IComputerRepository _computers;

    public ListComputersQueryHandler(IComputerRepository computers) { _computers = computers; }

    public async Task<IReadOnlyList<ComputerSummaryDto>> Handle(ListComputersQuery request, CancellationToken ct)
    {
        var computers = await _computers.ListAsync(request.TenantId, ct);
        // ToList runs the mapping once and hands the caller a complete list; an empty repository
        // result yields an empty list.
        return computers.Select(ComputerSummaryDto.FromEntity).ToList();
    }
}
