using MediatR;
using System.Security.Cryptography;
using System.Text;
using VelriNor.Shared.Security;

namespace VelriNor.Server.Application.Computers;

/// <summary>
/// Reconnect-time agent-token check, addressed by the ComputerId the agent presents.
/// The presented token has to match the stored token hash of that computer.
/// </summary>
public record ValidateAgentTokenQuery(Guid ComputerId, string AgentToken) : IRequest<bool>;

public class ValidateAgentTokenQueryHandler : IRequestHandler<ValidateAgentTokenQuery, bool>
{
    private readonly IComputerRepository _computers;

    public ValidateAgentTokenQueryHandler(IComputerRepository computers)
    {
        _computers = computers;
    }

    public async Task<bool> Handle(ValidateAgentTokenQuery request, CancellationToken ct)
    {
        var computer = await _computers.FindByIdAsync(request.ComputerId, ct);
        // An unknown ComputerId returns false, exactly like a wrong token, so the caller cannot
        // tell the two cases apart.
        return computer is not null && TokenMatches(computer, request.AgentToken);
    }

    public static bool TokenMatches(Domain.Computer computer, string agentToken)
    {
        // The stored value is a hash of the token, so the presented token is hashed the same way
        // and both are compared in constant time.
        var presented = Encoding.UTF8.GetBytes(TokenHasher.Hash(agentToken));
        // Both sides go through the same UTF-8 encoding, so equal hash strings always produce
        // equal byte arrays.
        var stored = Encoding.UTF8.GetBytes(computer.AgentTokenHash);
        return presented.Length == stored.Length &&
               CryptographicOperations.FixedTimeEquals(presented, stored);
    }
}
