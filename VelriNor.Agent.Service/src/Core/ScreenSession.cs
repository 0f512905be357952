using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using VelriNor.Agent.SessionHost;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Agent.Core;

/// <summary>
/// One remote-control session (PublishScreen): the desktop as JPEG frames, at the size and quality the operator last
/// asked, sent whenever the picture changed; the operator's mouse, keys and clipboard applied to the desktop, and the
/// power and restriction actions run as the commands run them (<see cref="CommandRunner"/>; the outcome is logged, as
/// the session carries no answer). It ends when the operator leaves or the server ends the session.
/// </summary>
internal sealed class ScreenSession(SessionDesktop desktop, ILogger logger)
{
    private static readonly TimeSpan FramePeriod = TimeSpan.FromMilliseconds(100);

    private volatile int _maxDimension = 1366;
    private volatile int _jpegQuality = 55;
    /// <summary>The desktop's version in the last frame sent; -1 sends the next frame whatever changed.</summary>
    private volatile int _sent = -1;

    public async Task RunAsync(ChannelBase channel, Metadata headers, CancellationToken ct)
    {
        using var call = new SessionBrokerService.SessionBrokerServiceClient(channel).PublishScreen(headers, cancellationToken: ct);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var sending = SendFramesAsync(call.RequestStream, stop.Token);
        try
        {
            await foreach (var control in call.ResponseStream.ReadAllAsync(ct))
                Apply(control);
        }
        finally
        {
            await stop.CancelAsync();
        }
        await sending;
    }

    private async Task SendFramesAsync(IClientStreamWriter<ScreenFrame> frames, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(FramePeriod);
        try
        {
            do
            {
                var version = desktop.ScreenVersion;
                if (version == _sent)
                    continue;
                _sent = version;
                var (jpeg, width, height) = desktop.CaptureJpeg(_maxDimension, _jpegQuality);
                await frames.WriteAsync(new ScreenFrame { JpegData = ByteString.CopyFrom(jpeg), Width = width, Height = height }, ct);
            } while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The session ended.
        }
    }

    private void Apply(ControlMessage control)
    {
        switch (control.KindCase)
        {
            case ControlMessage.KindOneofCase.Mouse:
                var mouse = control.Mouse;
                desktop.Mouse(mouse.XFraction, mouse.YFraction, mouse.LeftDown, mouse.LeftUp, mouse.RightDown, mouse.RightUp, mouse.WheelDelta);
                break;
            case ControlMessage.KindOneofCase.Keyboard:
                desktop.Key(control.Keyboard.VkCode, control.Keyboard.KeyDown);
                break;
            case ControlMessage.KindOneofCase.Quality:
                (_maxDimension, _jpegQuality, _sent) = (control.Quality.MaxDimension, control.Quality.JpegQuality, -1);
                break;
            case ControlMessage.KindOneofCase.Clipboard:
                desktop.Clipboard = control.Clipboard.Text;
                break;
            case ControlMessage.KindOneofCase.PowerAction:
                Log(control.PowerAction.Action, CommandRunner.RunPowerAction(desktop, control.PowerAction.Action));
                break;
            case ControlMessage.KindOneofCase.Restriction:
                Log(control.Restriction.Action, CommandRunner.RunRestrictionAction(control.Restriction.Action));
                break;
        }
    }

    private void Log(string action, (bool Succeeded, string Message) outcome)
        => logger.LogInformation("{Action} from the remote session {Outcome}: {Message}", action, outcome.Succeeded ? "done" : "failed", outcome.Message);
}
