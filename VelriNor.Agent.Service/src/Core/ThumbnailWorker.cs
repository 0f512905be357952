using Google.Protobuf;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using VelriNor.Agent.Grpc;
using VelriNor.Agent.SessionHost;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Agent.Core;

/// <summary>
/// While the agent is connected, keeps PublishThumbnails open and pushes a small JPEG of the desktop every few
/// seconds, the first as soon as the stream opens; the server keeps the latest for the console's and portal's cards.
/// </summary>
internal sealed class ThumbnailWorker(
    IAgentChannelFactory channels,
    AgentState state,
    SessionDesktop desktop,
    ILogger<ThumbnailWorker> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private const int MaxDimension = 320;
    private const int JpegQuality = 50;

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => AgentStream.KeepOpenAsync(state, logger, "PublishThumbnails", PublishAsync, stoppingToken);

    private async Task PublishAsync(CancellationToken ct)
    {
        using var call = new ThumbnailService.ThumbnailServiceClient(channels.GetChannel()).PublishThumbnails(state.Headers, cancellationToken: ct);
        using var timer = new PeriodicTimer(Interval);
        do
        {
            await call.RequestStream.WriteAsync(new ThumbnailFrame
            {
                ComputerId = state.ComputerId,
                JpegPayload = ByteString.CopyFrom(desktop.CaptureJpeg(MaxDimension, JpegQuality).Jpeg),
                CapturedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            }, ct);
        } while (await timer.WaitForNextTickAsync(ct));
    }
}
