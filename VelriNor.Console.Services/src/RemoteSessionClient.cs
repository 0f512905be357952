using Grpc.Core;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Console.Services;

/// <summary>Opens consented sessions on an agent through the server's session broker and runs the
/// remote-screen stream.</summary>
public class RemoteSessionClient : IRemoteSessionClient
{
    private readonly IServerChannelProvider _channelProvider;
    private readonly ISessionState _session;

    public RemoteSessionClient(IServerChannelProvider channelProvider, ISessionState session)
    {
        _channelProvider = channelProvider;
        _session = session;
    }

    public async Task<string> RequestSessionAsync(
        string computerId, string sessionType = "remote_control", CancellationToken ct = default)
    {
        var client = new SessionBrokerService.SessionBrokerServiceClient(_channelProvider.GetCallInvoker());
        var response = await client.RequestSessionAsync(
            new SessionRequest { ComputerId = computerId, SessionType = sessionType }, cancellationToken: ct);
        return response.SessionToken;
    }

    public IRemoteScreenSession OpenSession(string sessionToken, CancellationToken ct = default)
    {
        var client = new SessionBrokerService.SessionBrokerServiceClient(_channelProvider.GetCallInvoker());
        var call = client.StreamScreen(new Metadata { { "session-token", sessionToken } }, cancellationToken: ct);
        return new RemoteScreenSession(call, _session.DisplayName ?? string.Empty, ct);
    }

    /// <summary>One live remote-screen stream: frames in, one control message per input out.</summary>
    private sealed class RemoteScreenSession(
        AsyncDuplexStreamingCall<ControlMessage, ScreenFrame> call, string sender, CancellationToken ct)
        : IRemoteScreenSession
    {
        // The request stream takes one write at a time.
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public IAsyncEnumerable<ScreenFrameData> Frames => ReadFramesAsync();

        private async IAsyncEnumerable<ScreenFrameData> ReadFramesAsync()
        {
            await foreach (var frame in call.ResponseStream.ReadAllAsync(ct))
                yield return new ScreenFrameData(frame.JpegData.ToByteArray(), frame.Width, frame.Height);
        }

        public Task SendMouseAsync(double xFraction, double yFraction, bool leftDown, bool leftUp,
            bool rightDown, bool rightUp, int wheelDelta)
            => WriteAsync(new ControlMessage
            {
                Mouse = new MouseControl
                {
                    XFraction = xFraction, YFraction = yFraction,
                    LeftDown = leftDown, LeftUp = leftUp, RightDown = rightDown, RightUp = rightUp,
                    WheelDelta = wheelDelta,
                },
            });

        public Task SendKeyboardAsync(int vkCode, bool keyDown)
            => WriteAsync(new ControlMessage { Keyboard = new KeyboardControl { VkCode = vkCode, KeyDown = keyDown } });

        public Task SendQualityAsync(int maxDimension, int jpegQuality)
            => WriteAsync(new ControlMessage
            {
                Quality = new QualityControl { MaxDimension = maxDimension, JpegQuality = jpegQuality },
            });

        public Task SendClipboardAsync(string text)
            => WriteAsync(new ControlMessage { Clipboard = new ClipboardControl { Text = text } });

        public Task SendPowerActionAsync(PowerActionKind action)
            => WriteAsync(new ControlMessage { PowerAction = new PowerActionControl { Action = action.ToString() } });

        public Task SendRestrictionActionAsync(RestrictionActionKind action)
            => WriteAsync(new ControlMessage { Restriction = new RestrictionControl { Action = action.ToString() } });

        public Task SendChatAsync(string text)
            => WriteAsync(new ControlMessage
            {
                Chat = new ChatControl
                {
                    Sender = sender, Text = text, TimestampUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                },
            });

        private async Task WriteAsync(ControlMessage message)
        {
            await _writeLock.WaitAsync(ct);
            try
            {
                await call.RequestStream.WriteAsync(message, ct);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            await _writeLock.WaitAsync();
            try
            {
                await call.RequestStream.CompleteAsync();
            }
            catch
            {
                // Already closing.
            }
            finally
            {
                _writeLock.Release();
            }

            call.Dispose();
        }
    }
}
