/*
 * Contract for fetching the dashboard summary and the fleet trend series.
 */
namespace VelriNor.Console.Services;

public interface IDashboardClient
{
    Task<DashboardSummaryData> GetSummaryAsync(CancellationToken ct = default);
    Task<IReadOnlyList<FleetTrendPointData>> GetFleetTrendAsync(CancellationToken ct = default);
}
