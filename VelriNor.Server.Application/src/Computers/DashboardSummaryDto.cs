namespace VelriNor.Server.Application.Computers;

/// <summary>Counts for the dashboard header: how many machines are online, offline, and in total.</summary>
/// <param name="OnlineCount">Machines currently online.</param>
/// <param name="OfflineCount">Machines currently offline.</param>
/// <param name="TotalCount">All machines in the tenant.</param>
public record DashboardSummaryDto(int OnlineCount, int OfflineCount, int TotalCount);
