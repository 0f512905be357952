/*
 * Enrolls a new agent computer for the tenant that its enrollment token resolves to. The token is
 * checked first, then a shared enrollment lock serializes the licence check and the insert. Under
 * that lock the handler refreshes the licence, rejects the request if the licence is expired or
 * all seats are used, stores the computer with only a hash of a freshly generated agent token, and
 * refreshes the licence again. The caller receives the new computer id and the plaintext agent
 * token.
 */
using VelriNor.Server.Application.Licensing;
using VelriNor.Server.Domain;
using VelriNor.Shared.Security;
using MediatR;

namespace VelriNor.Server.Application.Computers;

public record EnrollAgentCommand(
    string Hostname,
    string OsName,
    string OsVersion,
    string EnrollmentToken,
    string? IpAddress = null)
    : IRequest<EnrollAgentResult>;

/// <summary>
/// AgentToken is the plaintext value; the handler persists only its hash, so the caller must keep
/// this copy.
/// </summary>
public record EnrollAgentResult(Guid ComputerId, string AgentToken);

public class EnrollAgentCommandHandler : IRequestHandler<EnrollAgentCommand, EnrollAgentResult>
{
    private readonly IComputerRepository _computers;
    private readonly IEnrollmentTokenValidator _tokenValidator;
    private readonly ILicenseState _license;

    public EnrollAgentCommandHandler(
        IComputerRepository computers,
        IEnrollmentTokenValidator tokenValidator,
        ILicenseState license)
    {
        _computers = computers;
        _tokenValidator = tokenValidator;
        _license = license;
    }

    public async Task<EnrollAgentResult> Handle(EnrollAgentCommand request, CancellationToken ct)
    {
        // A null tenant id means the token was rejected, and the method throws before the lock is
        // taken, so bad tokens never wait on or hold it.
        var tenantId = _tokenValidator.Validate(request.EnrollmentToken)
            ?? throw new UnauthorizedAccessException("Invalid enrollment token.");

        // Serialize enrollment so the seat count the check reads stays authoritative against
        // concurrent enrollments.
        await _license.EnrollmentLock.WaitAsync(ct);
        try
        {
            // Enforce the CURRENT licence, not a startup snapshot — a renewal or new seat count must
            // take effect on the next enrollment without restarting the server.
            var license = await _license.RefreshAsync(ct);
            if (license.IsExpired)
                throw new LicenseLimitException(
                    "License expired — apply a new license before enrolling more computers.");

            // With Seats = 10, a SeatsUsed of 10 is rejected, while 9 passes and the new computer
            // becomes the tenth.
            if (license.SeatsUsed >= license.Seats)
                throw new LicenseLimitException(
                    $"Seat limit reached: {license.SeatsUsed} of {license.Seats} licensed computers are enrolled. " +
                    "Add seats to the license (or remove a computer), then enroll again.");

            // The token is generated only after both licence checks pass, so rejected requests
            // never create one.
            var agentToken = TokenHasher.GenerateToken();
            var computer = new Computer
            {
                TenantId      = tenantId,
                Hostname      = request.Hostname,
                OsName        = request.OsName,
                OsVersion     = request.OsVersion,
                AgentTokenHash = TokenHasher.Hash(agentToken),
                IpAddress     = request.IpAddress,
            };

            await _computers.AddAsync(computer, ct);
            await _computers.SaveChangesAsync(ct);
            // Pick up the new count immediately, so a rapid next enrollment sees this one.
            await _license.RefreshAsync(ct);

            return new EnrollAgentResult(computer.Id, agentToken);
        }
        finally
        {
            // Releasing in finally keeps a licence exception or a failed save from leaving the
            // lock held and blocking every later enrollment; a cancelled WaitAsync throws before
            // the try, so no release is owed.
            _license.EnrollmentLock.Release();
        }
    }
}
