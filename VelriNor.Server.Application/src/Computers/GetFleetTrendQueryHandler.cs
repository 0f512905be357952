/*
 * Returns the stored recent fleet trend points for a tenant, read synchronously from the trend
 * store.
 */
using MediatR;

namespace VelriNor.Server.Application.Computers;

public record GetFleetTrendQuery(Guid TenantId) : IRequest<IReadOnlyList<FleetTrendPointDto>>;

public class GetFleetTrendQueryHandler
    : IRequestHandler<GetFleetTrendQuery, IReadOnlyList<FleetTrendPointDto>>
{
    private readonly IFleetTrendStore _store;

    public GetFleetTrendQueryHandler(IFleetTrendStore store)
    {
        _store = store;
    }

    /// <summary>
    /// The store call is synchronous, and its result is wrapped in an already completed task.
    /// </summary>
    public Task<IReadOnlyList<FleetTrendPointDto>> Handle(
        GetFleetTrendQuery request,
        CancellationToken  ct)
        => Task.FromResult(_store.GetRecent(request.TenantId));
}
