/*
 * Processes an agent check-in: finds the computer, verifies the token hash, records the reported
 * usage and version, saves, then publishes a fresh summary. It returns false, changing nothing,
 * for an unknown computer or a wrong token.
 */
using VelriNor.Server.Domain;
using VelriNor.Shared.Security;
using MediatR;

namespace VelriNor.Server.Application.Computers;

public record HeartbeatCommand(Guid ComputerId, string AgentToken, float CpuPct, float RamPct, string AgentVersion, string? IpAddress = null) : IRequest<bool>;

public class HeartbeatCommandHandler : IRequestHandler<HeartbeatCommand, bool>
{
    private readonly IComputerRepository _computers;
    private readonly IComputerEventPublisher _eventPublisher;

    public HeartbeatCommandHandler(IComputerRepository computers, IComputerEventPublisher eventPublisher)
    {
        _computers = computers; _eventPublisher = eventPublisher;
    }

    public async Task<bool> Handle(HeartbeatCommand request, CancellationToken ct)
    {
        var computer = await _computers.FindByIdAsync(request.ComputerId, ct);
        if (computer is null) return false;

        // Only the hash of the supplied token is compared, ordinally, with the stored hash.
        if (!TokenHasher.Hash(request.AgentToken).Equals(computer.AgentTokenHash, StringComparison.Ordinal))
            return false;

        computer.RecordHeartbeat(request.AgentVersion, request.CpuPct, request.RamPct, request.IpAddress);
        await _computers.SaveChangesAsync(ct);

        // Published after the save, so listeners see state that is already persisted.
        _eventPublisher.Publish(ComputerSummaryDto.FromEntity(computer));

        return true;
    }
}
