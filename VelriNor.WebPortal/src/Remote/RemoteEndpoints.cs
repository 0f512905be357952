using System.Net.WebSockets;
using System.Text;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;

namespace VelriNor.WebPortal.Remote;

/// <summary>
/// The browser's live channels to a managed PC: the voice call and the remote screen, each a
/// WebSocket bridged onto the operator's session with the server.
/// </summary>
public static class RemoteEndpoints
{
    /// <summary>
    /// The voice template is repeated literally in VoiceCall, so both have to change together.
    /// </summary>
    public const string CallPath = "/portal/ws/call/{computerId}";
    public const string ScreenPath = "/portal/ws/remote/{computerId}";

    /// <summary>The WebSocket address of <paramref name="template"/> for one computer, on the page's own origin.</summary>
    public static string SocketUrl(string baseUri, string template, string computerId)
    {
        var address = new UriBuilder(new Uri(new Uri(baseUri),
            template.TrimStart('/').Replace("{computerId}", Uri.EscapeDataString(computerId))));
        // https maps to wss and anything else to ws.
        address.Scheme = address.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return address.Uri.AbsoluteUri;
    }

    /// <summary>Maps the call and remote-screen sockets, for signed-in operators only.</summary>
    public static IEndpointRouteBuilder MapPortalRemote(this IEndpointRouteBuilder endpoints)
    {
        endpoints.Map(CallPath, Socket(endpoints, CallAsync)).RequireAuthorization("BradanexWeb");
        endpoints.Map(ScreenPath, Socket(endpoints, ScreenAsync)).RequireAuthorization("BradanexWeb");
        return endpoints;
    }

    /// <summary>A branch with the WebSocket middleware of its own, so the host needs no UseWebSockets.</summary>
    private static RequestDelegate Socket(IEndpointRouteBuilder endpoints, Func<HttpContext, WebSocket, string, Task> bridge)
    {
        // A separate branch so the WebSocket middleware runs only for these two routes.
        var branch = endpoints.CreateApplicationBuilder();
        branch.UseWebSockets();
        branch.Run(async http =>
            {
                // A plain HTTP request to a socket route gets 400.
                if (!http.WebSockets.IsWebSocketRequest)
                {
                    http.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }

                var computerId = http.GetRouteValue("computerId") as string ?? string.Empty;
                PortalRequest.BindOperator(http);
                // The socket is disposed when the request handler returns, whichever way it ends.
                using var socket = await http.WebSockets.AcceptWebSocketAsync();
                try
                {
                    await bridge(http, socket, computerId);
                    // After a normal end the browser gets a normal close. CloseAsync does nothing
                    // if the socket is already closing or closed.
                    await CloseAsync(socket, WebSocketCloseStatus.NormalClosure, "ended");
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !http.RequestAborted.IsCancellationRequested)
                {
                    // Any failure, including a refused session request, reaches the browser as the
                    // close reason. Cancellation caused by the browser leaving is not reported.
                    await CloseAsync(socket, WebSocketCloseStatus.InternalServerError, SessionErrors.Describe(ex));
                }
            });
        return branch.Build();
    }

    /// <summary>Voice: browser PCM in as binary messages, the computer's PCM out the same way.</summary>
    private static async Task CallAsync(HttpContext http, WebSocket socket, string computerId)
    {
        var ct = http.RequestAborted;
        var sessions = http.RequestServices.GetRequiredService<IRemoteSessionClient>();
        var token = await sessions.RequestSessionAsync(computerId, "voice_call", ct);
        await using var call = GrpcAudioCall.Start(http.RequestServices.GetRequiredService<IServerChannelProvider>(), token, ct);
        // Sent only after the session token and the audio stream exist, so the browser learns the
        // call is live only once audio can flow.
        await SendTextAsync(socket, "{\"t\":\"oncall\"}", ct);

        await PumpAsync(socket,
            async done =>
            {
                await foreach (var chunk in call.ReadAllAsync(done))
                    await socket.SendAsync(chunk.PcmData, WebSocketMessageType.Binary, true, done);
            },
            async done =>
            {
                await foreach (var (type, data) in ReceiveAsync(socket, done))
                {
                    // Empty binary messages and all text messages are ignored on the voice socket.
                    if (type == WebSocketMessageType.Binary && data.Length > 0)
                        await call.SendAsync(data, done);
                }
            },
            ct);
    }

    /// <summary>Screen: JPEG frames out as binary messages, input in as <see cref="RemoteProtocol"/> text messages.</summary>
    private static async Task ScreenAsync(HttpContext http, WebSocket socket, string computerId)
    {
        var ct = http.RequestAborted;
        var sessions = http.RequestServices.GetRequiredService<IRemoteSessionClient>();
        var token = await sessions.RequestSessionAsync(computerId, "remote_control", ct);
        await using var session = sessions.OpenSession(token, ct);
        await SendTextAsync(socket, "{\"t\":\"connected\"}", ct);

        await PumpAsync(socket,
            async done =>
            {
                await foreach (var frame in session.Frames.WithCancellation(done))
                    await socket.SendAsync(frame.JpegData, WebSocketMessageType.Binary, true, done);
            },
            async done =>
            {
                await foreach (var (type, data) in ReceiveAsync(socket, done))
                {
                    // Text that RemoteProtocol cannot parse is ignored; binary input is never read
                    // on this socket.
                    if (type == WebSocketMessageType.Text && RemoteProtocol.Parse(data) is { } input)
                        await input.ApplyAsync(session);
                }
            },
            ct);
    }

    /// <summary>
    /// Runs both directions until one ends. When the computer's side ends first the browser is told
    /// why (its close reason); when the browser leaves first the computer's side is cancelled.
    /// </summary>
    private static async Task PumpAsync(WebSocket socket, Func<CancellationToken, Task> toBrowser,
        Func<CancellationToken, Task> fromBrowser, CancellationToken ct)
    {
        // Linked so that both the request abort and the cancel below stop both directions.
        using var done = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each direction runs on its own task, so a loop that blocks before its first await cannot
        // stall the other.
        var outbound = Task.Run(() => toBrowser(done.Token), done.Token);
        var inbound = Task.Run(() => fromBrowser(done.Token), done.Token);
        var first = await Task.WhenAny(outbound, inbound);
        if (first == inbound)
        {
            // The browser closed: answer its close now, before the computer's side winds down.
            await CloseAsync(socket, WebSocketCloseStatus.NormalClosure, "ended", outputOnly: true);
        }
        else if (!ct.IsCancellationRequested)
        {
            // Null when the computer's side finished without error. This branch is skipped when
            // the request itself was aborted.
            var failure = outbound.Exception?.GetBaseException();
            await CloseAsync(socket,
                failure is null ? WebSocketCloseStatus.NormalClosure : WebSocketCloseStatus.InternalServerError,
                failure is null ? "ended" : SessionErrors.Describe(failure), outputOnly: true);

            // The receive loop ends when the browser answers the close.
            await Task.WhenAny(inbound, Task.Delay(TimeSpan.FromSeconds(2), CancellationToken.None));
        }

        // Cancels whichever direction is still running.
        done.Cancel();
        try
        {
            // done is always cancelled at this point, so the filter always holds and any exception
            // from either direction stops here.
            await Task.WhenAll(outbound, inbound);
        }
        catch (Exception) when (done.IsCancellationRequested)
        {
            // The other direction, cut off on purpose.
        }
    }

    /// <summary>Whole messages until the browser closes; oversized ones are dropped.</summary>
    private static async IAsyncEnumerable<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync(
        WebSocket socket, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Messages are read in 16 KiB pieces and reassembled before being yielded.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
                yield break;

            // Once a message exceeds the limit, its length is pinned at the limit plus one as a
            // marker. Later pieces are discarded and the whole message is skipped when it ends.
            if (message.Length + result.Count <= RemoteProtocol.MaxInputMessageBytes)
                message.Write(buffer, 0, result.Count);
            else
                message.SetLength(RemoteProtocol.MaxInputMessageBytes + 1);

            if (!result.EndOfMessage)
                continue;

            if (message.Length <= RemoteProtocol.MaxInputMessageBytes)
                yield return (result.MessageType, message.ToArray());
            // Reset for the next message, whether or not this one was yielded.
            message.SetLength(0);
        }
    }

    private static Task SendTextAsync(WebSocket socket, string text, CancellationToken ct) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);

    private static async Task CloseAsync(WebSocket socket, WebSocketCloseStatus status, string reason, bool outputOnly = false)
    {
        // A close frame can only be sent while the socket is open or the browser has started
        // closing.
        if (socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived))
            return;

        // A close reason is at most 123 bytes.
        var text = reason;
        // Characters are trimmed from the end until the UTF-8 form fits in 123 bytes.
        while (Encoding.UTF8.GetByteCount(text) > 123)
            text = text[..^1];
        try
        {
            // outputOnly sends our close without waiting for the reply, so the receive loop can
            // consume the browser's answer.
            if (outputOnly)
                await socket.CloseOutputAsync(status, text, CancellationToken.None);
            else
                await socket.CloseAsync(status, text, CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
    }
}

/// <summary>An <see cref="IAudioCall"/> over the server's VoiceCallService.StreamAudio.</summary>
internal sealed class GrpcAudioCall : IAudioCall
{
    /// <summary>
    /// Every chunk sent upstream is labelled 16 kHz mono, whatever the browser delivered.
    /// </summary>
    private const int SampleRate = 16000;
    private const int Channels = 1;

    private readonly AsyncDuplexStreamingCall<VelriNor.Shared.Contracts.Grpc.AudioChunk, VelriNor.Shared.Contracts.Grpc.AudioChunk> _call;
    /// <summary>
    /// The gRPC request stream allows only one write at a time, so concurrent SendAsync calls are
    /// serialised.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    private GrpcAudioCall(AsyncDuplexStreamingCall<VelriNor.Shared.Contracts.Grpc.AudioChunk, VelriNor.Shared.Contracts.Grpc.AudioChunk> call) =>
        _call = call;

    public static GrpcAudioCall Start(IServerChannelProvider channel, string sessionToken, CancellationToken ct)
    {
        var client = new VelriNor.Shared.Contracts.Grpc.VoiceCallService.VoiceCallServiceClient(channel.GetCallInvoker());
        // The session token goes in the "session-token" header, and ct cancels the whole duplex
        // call.
        return new GrpcAudioCall(client.StreamAudio(new Metadata { { "session-token", sessionToken } }, cancellationToken: ct));
    }

    public async IAsyncEnumerable<AudioChunkData> ReadAllAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var chunk in _call.ResponseStream.ReadAllAsync(ct))
        {
            yield return new AudioChunkData(chunk.PcmData.ToByteArray(), chunk.SampleRate, chunk.Channels);
        }
    }

    public async Task SendAsync(byte[] pcm, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            await _call.RequestStream.WriteAsync(new VelriNor.Shared.Contracts.Grpc.AudioChunk
            {
                PcmData = Google.Protobuf.ByteString.CopyFrom(pcm),
                SampleRate = SampleRate,
                Channels = Channels,
            }, ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Completing the request stream tells the server no more audio is coming. Errors from
            // an already finished or failed call are ignored so disposal still runs.
            await _call.RequestStream.CompleteAsync();
        }
        catch (Exception ex) when (ex is RpcException or InvalidOperationException)
        {
        }

        _call.Dispose();
    }
}
