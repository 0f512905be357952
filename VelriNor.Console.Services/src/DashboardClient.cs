/*
 * Fetches fleet dashboard figures over gRPC and turns the generated replies into plain records for
 * the console. Each call builds a fresh generated client from the provider's call invoker, sends
 * an empty request and copies the reply fields across.
 */
using VelriNor.Shared.Contracts.Grpc;
using static VelriNor.Shared.Contracts.Grpc.DashboardService;

namespace VelriNor.Console.Services;

public record DashboardSummaryData(int OnlineCount, int OfflineCount, int TotalCount, int ActiveSessions = 0);
public record FleetTrendPointData(DateTimeOffset Timestamp, float AvgCpuPct, float AvgRamPct);

public class DashboardClient : IDashboardClient
{
    private IServerChannelProvider _channelProvider;

    public DashboardClient(IServerChannelProvider channelProvider)
    {
        _channelProvider = channelProvider;
    }

    public async Task<DashboardSummaryData> GetSummaryAsync(CancellationToken ct = default)
    {
        // The invoker is requested from the provider on every call, not captured once in the
        // constructor.
        var client = new DashboardServiceClient(_channelProvider.GetCallInvoker());
        var result = await client.GetSummaryAsync(new GetSummaryRequest(), cancellationToken: ct);
        return new DashboardSummaryData(result.OnlineCount, result.OfflineCount, result.TotalCount, result.ActiveSessions);
    }

    public async Task<IReadOnlyList<FleetTrendPointData>> GetFleetTrendAsync(CancellationToken ct = default)
    {
        var client = new DashboardServiceClient(_channelProvider.GetCallInvoker());
        var result = await client.GetFleetTrendAsync(new GetFleetTrendRequest(), cancellationToken: ct);
        return result.Points
            .Select(p => new FleetTrendPointData(
                DateTimeOffset.FromUnixTimeMilliseconds(p.TimestampUnixMs),
                p.AvgCpuPct,
                p.AvgRamPct))
            .ToList();
    }
}
