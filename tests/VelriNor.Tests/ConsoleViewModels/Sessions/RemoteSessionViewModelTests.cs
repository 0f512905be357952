using Google.Protobuf;
using Grpc.Core;
using NSubstitute;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.ConsoleServices;

namespace VelriNor.Tests.ConsoleViewModels.Sessions;

/// <summary>The remote session window's view model through the server's relay, with the computer's half played here.</summary>
[Collection(ConsoleServerCollection.Name)]
public class RemoteSessionViewModelTests(ConsoleServerHost server)
{
    /// <summary>A 2×1 JPEG.</summary>
    private static readonly byte[] Jpeg = Convert.FromBase64String(
        "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/2wBDARESEhgVGC8aGi9jQjhCY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2P/wAARCAABAAIDASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAX/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAABQb/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIRAxEAPwCKALXj/9k=");

    /// <summary>
    /// One open session: the console's window and the computer's screen stream, with the task
    /// running the window's connection.
    /// </summary>
    private sealed record Session(SessionAgent Agent, RemoteSessionViewModel Window, Task Running,
        AsyncDuplexStreamingCall<ScreenFrame, ControlMessage> Screen) : IAsyncDisposable
    {
        /// <summary>
        /// Next message the computer receives. Fails if the stream ends or nothing arrives within
        /// SessionAgent.Patience.
        /// </summary>
        public async Task<ControlMessage> NextAsync()
        {
            Assert.True(await Screen.ResponseStream.MoveNext(CancellationToken.None).WaitAsync(SessionAgent.Patience));
            return Screen.ResponseStream.Current;
        }

        public async ValueTask DisposeAsync()
        {
            // The window is disposed before the streams it depends on.
            await Window.DisposeAsync();
            Screen.Dispose();
            Agent.Dispose();
        }
    }

    /// <summary>The window's view model connected, and the computer's screen half joined.</summary>
    private async Task<Session> OpenAsync(string hostname)
    {
        var agent = await SessionAgent.StartAsync(server, hostname);
        var console = agent.Console;
        var window = new RemoteSessionViewModel(new RemoteSessionClient(console.Channel, console.Session),
            new ComputerDirectoryClient(console.Channel), new ChatClient(console.Channel), agent.ComputerId, hostname);
        // Not awaited: ConnectAsync lasts as long as the session and completes when it ends.
        var running = window.ConnectAsync();
        var screen = new SessionBrokerService.SessionBrokerServiceClient(agent.Calls)
            .PublishScreen(agent.Headers(await agent.InviteAsync("remote_control")));
        var session = new Session(agent, window, running, screen);
        // The first message to the computer is the quality setting. It is taken here so that each
        // test reads only its own messages.
        Assert.Equal(new QualityControl { MaxDimension = 1366, JpegQuality = 55 }, (await session.NextAsync()).Quality);
        return session;
    }

    [Fact]
    public Task The_computers_frames_become_the_windows_picture() => SessionAgent.OnUiThreadAsync(async () =>
    {
        await using var session = await OpenAsync("pc-rs-frames");

        // Width and height match the 2×1 picture.
        await session.Screen.RequestStream.WriteAsync(new ScreenFrame { JpegData = ByteString.CopyFrom(Jpeg), Width = 2, Height = 1 });

        await SessionAgent.UntilAsync(() => session.Window.CurrentFrame is not null);
        Assert.True(session.Window.IsConnected);
    });

    [Fact]
    public Task Mouse_and_keys_reach_the_computer_as_the_window_maps_them() => SessionAgent.OnUiThreadAsync(async () =>
    {
        await using var session = await OpenAsync("pc-rs-input");
        var window = session.Window;

        // The computer must receive these inputs in the order they are sent.
        await window.OnMouseMoveAsync(0.5, 0.25);
        await window.OnMouseButtonAsync(0.5, 0.25, left: true, leftUp: false, right: false, rightUp: false);
        await window.OnMouseButtonAsync(0.5, 0.25, left: false, leftUp: false, right: false, rightUp: true);
        await window.OnMouseWheelAsync(1, 0, wheelDeltaY: -120);
        await window.OnKeyAsync(0, isKeyDown: true);
        await window.OnKeyAsync(0x41, isKeyDown: true);
        await window.ReleaseAllModifiersAsync();

        Assert.Equal(new MouseControl { XFraction = 0.5, YFraction = 0.25 }, (await session.NextAsync()).Mouse);
        Assert.Equal(new MouseControl { XFraction = 0.5, YFraction = 0.25, LeftDown = true }, (await session.NextAsync()).Mouse);
        Assert.Equal(new MouseControl { XFraction = 0.5, YFraction = 0.25, RightUp = true }, (await session.NextAsync()).Mouse);
        // YFraction 0 is the message default, so only XFraction and the wheel delta are set.
        Assert.Equal(new MouseControl { XFraction = 1, WheelDelta = -120 }, (await session.NextAsync()).Mouse);
        // The key the window could not map (0) is not sent.
        Assert.Equal(new KeyboardControl { VkCode = 0x41, KeyDown = true }, (await session.NextAsync()).Keyboard);
        // The release sends eight key-ups, in this order and none of them a key-down.
        var released = new List<KeyboardControl>();
        for (var i = 0; i < 8; i++)
            released.Add((await session.NextAsync()).Keyboard);
        Assert.Equal([0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C], released.Select(k => k.VkCode));
        Assert.DoesNotContain(released, k => k.KeyDown);
    });

    [Fact]
    public Task Clipboard_power_and_restriction_actions_reach_the_computer_and_are_reported() => SessionAgent.OnUiThreadAsync(async () =>
    {
        await using var session = await OpenAsync("pc-rs-actions");
        var window = session.Window;

        await window.SendClipboardToRemoteAsync("copied here");
        Assert.Equal("copied here", (await session.NextAsync()).Clipboard.Text);
        Assert.Equal("Clipboard sent to the remote computer.", window.LastActionMessage);

        await window.SendPowerActionAsync(PowerActionKind.PowerOff);
        Assert.Equal("PowerOff", (await session.NextAsync()).PowerAction.Action);
        Assert.Equal("Sent PowerOff to pc-rs-actions.", window.LastActionMessage);

        await window.SendRestrictionActionAsync(RestrictionActionKind.DisableCtrlAltDel);
        Assert.Equal("DisableCtrlAltDel", (await session.NextAsync()).Restriction.Action);
    });

    [Fact]
    public Task A_chat_message_from_the_computers_user_shows_in_the_window_and_asks_for_attention() => SessionAgent.OnUiThreadAsync(async () =>
    {
        await using var session = await OpenAsync("pc-rs-chat");
        var flashes = 0;
        // Interlocked is used because the event may be raised off this thread.
        session.Window.NewIncomingChatMessage += () => Interlocked.Increment(ref flashes);

        // The window's chat watch takes only what is sent once it is in place: write until one arrives.
        var deadline = DateTime.UtcNow + SessionAgent.Patience;
        while (Volatile.Read(ref flashes) == 0 && DateTime.UtcNow < deadline)
        {
            await session.Agent.SayAsync("Could you look at my printer?");
            await Task.Delay(300);
        }

        Assert.True(flashes > 0);
        Assert.Equal("User: Could you look at my printer?", session.Window.ChatStatus);
        Assert.Equal("info", session.Window.ChatStatusTone);
    });

    [Fact]
    public Task The_window_shows_when_the_computer_ends_the_session() => SessionAgent.OnUiThreadAsync(async () =>
    {
        await using var session = await OpenAsync("pc-rs-leave");

        // Completing the screen stream is how the computer ends the session.
        await session.Screen.RequestStream.CompleteAsync();

        await session.Running.WaitAsync(SessionAgent.Patience);
        Assert.False(session.Window.IsConnected);
        Assert.Equal("The remote session ended.", session.Window.LastActionMessage);
        // After the session ends, actions neither send anything nor replace the ended message.
        await session.Window.SendPowerActionAsync(PowerActionKind.Reboot);
        Assert.Equal("The remote session ended.", session.Window.LastActionMessage);
    });

    [Fact]
    public async Task The_window_says_it_waits_for_the_computer_and_that_it_never_joined()
    {
        var frames = new TaskCompletionSource();
        var screen = Substitute.For<IRemoteScreenSession>();
        // The frame stream yields nothing and ends only when `frames` fails.
        screen.Frames.Returns(FramesAfter(frames.Task));
        var sessions = Substitute.For<IRemoteSessionClient>();
        sessions.OpenSession(default!).ReturnsForAnyArgs(screen);
        var directory = Substitute.For<IComputerDirectoryClient>();
        // Detail lookup fails as well, so the status text can only come from the wait itself.
        directory.GetComputerDetailAsync(default!).ReturnsForAnyArgs(Task.FromException<ComputerDetailData>(new RpcException(Status.DefaultCancelled)));
        await using var window = new RemoteSessionViewModel(sessions, directory, Substitute.For<IChatClient>(), "pc-id", "pc-rs-absent");

        var running = window.ConnectAsync();
        // The waiting text must be set before ConnectAsync first yields.
        Assert.Equal("Waiting for pc-rs-absent to show its screen…", window.StatusText);

        // The channel reports the server's end of the wait (DeadlineExceeded: the computer never joined) as a cancellation.
        frames.SetException(new OperationCanceledException());
        await running;
        Assert.Equal("pc-rs-absent did not join the session in time.", window.StatusText);
    }

    /// <summary>
    /// Ends, or throws, exactly as `end` does, without a single frame.
    /// </summary>
    private static async IAsyncEnumerable<ScreenFrameData> FramesAfter(Task end)
    {
        await end;
        yield break;
    }

    [Fact]
    public Task Closing_the_window_ends_the_session_for_the_computer() => SessionAgent.OnUiThreadAsync(async () =>
    {
        await using var session = await OpenAsync("pc-rs-close");

        // Disposing must end the connection task and close the computer's screen stream.
        await session.Window.DisposeAsync();

        await session.Running.WaitAsync(SessionAgent.Patience);
        async Task ClosedAsync()
        {
            // A stream that ends, or one that fails with RpcException, both count as closed.
            try { while (await session.Screen.ResponseStream.MoveNext(CancellationToken.None)) { } }
            catch (RpcException) { }
        }
        await ClosedAsync().WaitAsync(SessionAgent.Patience);
        Assert.False(session.Window.IsConnected);
    });
}
