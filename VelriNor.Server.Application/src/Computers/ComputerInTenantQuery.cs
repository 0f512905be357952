using MediatR;

namespace VelriNor.Server.Application.Computers;

/// <summary>
/// Ask "does this computer id belong to this tenant?".
/// </summary>
/// <param name="ComputerId">The computer id to check.</param>
/// <param name="TenantId">The tenant it should belong to.</param>
public record ComputerInTenantQuery(Guid ComputerId, Guid TenantId) : IRequest<bool>;
