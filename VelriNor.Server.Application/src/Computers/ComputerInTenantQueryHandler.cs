/*
 * Answers a MediatR yes-or-no query on whether a computer belongs to a tenant by passing both ids
 * to the computer repository's existence check.
 */
using MediatR;

namespace VelriNor.Server.Application.Computers;

public class ComputerInTenantQueryHandler : IRequestHandler<ComputerInTenantQuery, bool>
{
    private IComputerRepository _computers;

    public ComputerInTenantQueryHandler(IComputerRepository computers)
    {
        _computers = computers;
    }

    public Task<bool> Handle(ComputerInTenantQuery request, CancellationToken ct)
        => _computers.ExistsInTenantAsync(request.ComputerId, request.TenantId, ct);
}
