using MediatR;

namespace VelriNor.Server.Application.Computers;

/// <summary>
/// Counts of online/offline/total machines for one tenant.
/// </summary>
/// <param name="TenantId">The tenant whose counts to read.</param>
public record DashboardSummaryQuery(Guid TenantId) : IRequest<DashboardSummaryDto>;
