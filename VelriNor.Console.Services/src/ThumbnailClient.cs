/*
 * Streams JPEG thumbnail frames for one computer over a server-streaming gRPC call and yields each
 * frame's payload as a byte array.
 */
using VelriNor.Shared.Contracts.Grpc;
using Grpc.Core;
using Grpc.Net.Client;
using static VelriNor.Shared.Contracts.Grpc.ThumbnailService;

namespace VelriNor.Console.Services;

public class ThumbnailClient : IThumbnailClient
{
    private readonly IServerChannelProvider _channelProvider;

    public ThumbnailClient(IServerChannelProvider channelProvider)
    {
        _channelProvider = channelProvider;
    }

    public async IAsyncEnumerable<byte[]> WatchThumbnailAsync(
        string computerId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // A fresh client is built on each enumeration from the invoker the provider returns at
        // that moment.
        var client = new ThumbnailServiceClient(_channelProvider.GetCallInvoker());
        // The using disposes the call when enumeration ends or the consumer stops early.
        using var call = client.WatchThumbnail(new WatchThumbnailRequest { ComputerId = computerId }, cancellationToken: ct);

        // The token also ends the read loop when the consumer cancels.
        await foreach (var frame in call.ResponseStream.ReadAllAsync(ct))
        {
            yield return frame.JpegPayload.ToByteArray();
        }
    }
}
