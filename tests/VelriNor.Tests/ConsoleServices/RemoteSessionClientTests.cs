using Google.Protobuf;
using VelriNor.Console.Services;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Tests.ConsoleServices;

/// <summary>The remote-screen and terminal sessions over a stand-in duplex stream: what goes out for each
/// input, and what comes back.</summary>
public class RemoteSessionClientTests
{
    [Fact]
    public async Task Screen_inputs_go_out_as_one_control_message_each_and_frames_come_back()
    {
        var relay = new DuplexRelay();
        var session = new SessionState();
        session.SetSession("access", "refresh", DateTimeOffset.UtcNow.AddHours(1), "Operator One");

        await using (var screen = new RemoteSessionClient(relay, session).OpenSession("screen-token"))
        {
            await screen.SendMouseAsync(0.25, 0.75, leftDown: true, leftUp: false, rightDown: false, rightUp: true, wheelDelta: -120);
            await screen.SendKeyboardAsync(0x41, keyDown: true);
            await screen.SendQualityAsync(1366, 55);
            await screen.SendClipboardAsync("copied");
            await screen.SendPowerActionAsync(PowerActionKind.Reboot);
            await screen.SendRestrictionActionAsync(RestrictionActionKind.LockUsbDrives);
            await screen.SendChatAsync("hello");

            relay.ToClient.Writer.TryWrite(new ScreenFrame { JpegData = ByteString.CopyFrom(1, 2, 3), Width = 800, Height = 600 });
            relay.ToClient.Writer.TryComplete();
            var frames = new List<ScreenFrameData>();
            await foreach (var frame in screen.Frames)
                frames.Add(frame);

            var only = Assert.Single(frames);
            Assert.Equal([1, 2, 3], only.JpegData);
            Assert.Equal((800, 600), (only.Width, only.Height));
        }

        Assert.Equal("/velrinor.v1.SessionBrokerService/StreamScreen", relay.Method);
        Assert.Equal("screen-token", relay.Headers?.GetValue("session-token"));
        Assert.True(relay.RequestCompleted);
        var sent = relay.Written.Cast<ControlMessage>().ToList();
        Assert.Equal(
        [
            ControlMessage.KindOneofCase.Mouse, ControlMessage.KindOneofCase.Keyboard, ControlMessage.KindOneofCase.Quality,
            ControlMessage.KindOneofCase.Clipboard, ControlMessage.KindOneofCase.PowerAction,
            ControlMessage.KindOneofCase.Restriction, ControlMessage.KindOneofCase.Chat,
        ], sent.Select(m => m.KindCase));
        Assert.Equal(new MouseControl { XFraction = 0.25, YFraction = 0.75, LeftDown = true, RightUp = true, WheelDelta = -120 }, sent[0].Mouse);
        Assert.Equal("Reboot", sent[4].PowerAction.Action);
        Assert.Equal("LockUsbDrives", sent[5].Restriction.Action);
        Assert.Equal(("Operator One", "hello"), (sent[6].Chat.Sender, sent[6].Chat.Text));
        Assert.True(sent[6].Chat.TimestampUnixMs > 0);
    }

    [Fact]
    public async Task Terminal_commands_go_out_and_output_comes_back()
    {
        var relay = new DuplexRelay();
        var terminal = new TerminalClient(relay, new RemoteSessionClient(relay, new SessionState()));

        await using (var shell = terminal.OpenSession("terminal-token"))
        {
            await shell.SendCommandAsync("dir C:\\");
            relay.ToClient.Writer.TryWrite(new TerminalOutput { Text = "Volume in drive C" });
            relay.ToClient.Writer.TryWrite(new TerminalOutput { Text = "Access denied", IsError = true });
            relay.ToClient.Writer.TryComplete();

            var output = new List<TerminalOutputData>();
            await foreach (var chunk in shell.Output)
                output.Add(chunk);
            Assert.Equal([new("Volume in drive C", false), new TerminalOutputData("Access denied", true)], output);
        }

        Assert.Equal("/velrinor.v1.TerminalService/StreamTerminal", relay.Method);
        Assert.Equal("terminal-token", relay.Headers?.GetValue("session-token"));
        Assert.Equal("dir C:\\", Assert.IsType<TerminalInput>(Assert.Single(relay.Written)).CommandLine);
        Assert.True(relay.RequestCompleted);
    }
}
