/*
 * Answers a MediatR request for one tenant's deployment summaries by passing the tenant id to the
 * repository and returning its list unchanged.
 */
using MediatR;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VelriNor.Server.Application.Deployments;

public record ListDeploymentsQuery(Guid TenantId) : IRequest<IReadOnlyList<DeploymentSummaryDto>>;

public class ListDeploymentsQueryHandler : IRequestHandler<ListDeploymentsQuery, IReadOnlyList<DeploymentSummaryDto>>
{
    private readonly IDeploymentRepository _repository;

    public ListDeploymentsQueryHandler(IDeploymentRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// This method does no filtering or mapping, so the list's contents and order come entirely
    /// from ListSummariesAsync.
    /// </summary>
    public Task<IReadOnlyList<DeploymentSummaryDto>> Handle(ListDeploymentsQuery request, CancellationToken ct)
    {
        return _repository.ListSummariesAsync(request.TenantId, ct);
    }
}
