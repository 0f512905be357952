using Google.Protobuf;
using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Tests.ConsoleServices;

/// <summary>The console's session clients through the server's relays, with the agent's half played here
/// over the agent RPCs (headers session-token, computer-id, agent-token).</summary>
[Collection(ConsoleServerCollection.Name)]
public class ConsoleRelayTests(ConsoleServerHost server)
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    private async Task<(ConsoleServerHost.Operator Console, string ComputerId, Func<string, Metadata> Agent)> ComputerAsync(string hostname)
    {
        var console = await server.Connect().SignedInAsync();
        var (id, agentToken) = await Infrastructure.ComputerTests.AddComputerAsync(server.Database, hostname);
        return (console, id.ToString(), token => new Metadata
        {
            { "session-token", token }, { "computer-id", id.ToString() }, { "agent-token", agentToken },
        });
    }

    private static async Task<T> NextAsync<T>(IAsyncStreamReader<T> stream)
    {
        Assert.True(await stream.MoveNext(CancellationToken.None).WaitAsync(Patience));
        return stream.Current;
    }

    [Fact]
    public async Task Remote_screen_inputs_reach_the_agent_and_its_frames_reach_the_console()
    {
        var (console, computerId, agent) = await ComputerAsync("pc-screen");
        var sessions = new RemoteSessionClient(console.Channel, console.Session);
        var token = await sessions.RequestSessionAsync(computerId);

        await using var screen = sessions.OpenSession(token);
        using var agentSide = new SessionBrokerService.SessionBrokerServiceClient(console.Channel.GetCallInvoker())
            .PublishScreen(agent(token));
        await screen.SendPowerActionAsync(PowerActionKind.LockWorkstation);
        await agentSide.RequestStream.WriteAsync(new ScreenFrame { JpegData = ByteString.CopyFrom(7, 8), Width = 2, Height = 1 });

        Assert.Equal("LockWorkstation", (await NextAsync(agentSide.ResponseStream)).PowerAction.Action);
        await using var frames = screen.Frames.GetAsyncEnumerator();
        Assert.True(await frames.MoveNextAsync().AsTask().WaitAsync(Patience));
        Assert.Equal([7, 8], frames.Current.JpegData);
    }

    [Fact]
    public async Task A_thumbnail_the_agent_published_is_the_first_the_console_sees()
    {
        var (console, computerId, agent) = await ComputerAsync("pc-thumbnail");
        using (var publish = new ThumbnailService.ThumbnailServiceClient(console.Channel.GetCallInvoker()).PublishThumbnails(agent("none")))
        {
            await publish.RequestStream.WriteAsync(new ThumbnailFrame { JpegPayload = ByteString.CopyFrom(4, 2) });
            await publish.RequestStream.CompleteAsync();
            await publish;
        }

        using var stop = new CancellationTokenSource(Patience);
        await using var thumbnails = new ThumbnailClient(console.Channel).WatchThumbnailAsync(computerId, stop.Token).GetAsyncEnumerator();
        Assert.True(await thumbnails.MoveNextAsync());
        Assert.Equal([4, 2], thumbnails.Current);
    }

    [Fact]
    public async Task Terminal_commands_reach_the_agent_and_its_output_reaches_the_console()
    {
        var (console, computerId, agent) = await ComputerAsync("pc-terminal");
        var terminal = new TerminalClient(console.Channel, new RemoteSessionClient(console.Channel, console.Session));
        var token = await terminal.RequestSessionAsync(computerId);

        await using var shell = terminal.OpenSession(token);
        using var agentSide = new TerminalService.TerminalServiceClient(console.Channel.GetCallInvoker()).PublishTerminal(agent(token));
        await shell.SendCommandAsync("hostname");
        await agentSide.RequestStream.WriteAsync(new TerminalOutput { Text = "pc-terminal" });

        Assert.Equal("hostname", (await NextAsync(agentSide.ResponseStream)).CommandLine);
        await using var output = shell.Output.GetAsyncEnumerator();
        Assert.True(await output.MoveNextAsync().AsTask().WaitAsync(Patience));
        Assert.Equal(new TerminalOutputData("pc-terminal", false), output.Current);
    }

    [Fact]
    public async Task A_directory_listing_is_asked_of_the_invited_agent_and_returned()
    {
        var (console, computerId, agent) = await ComputerAsync("pc-files");
        var broker = new SessionBrokerService.SessionBrokerServiceClient(console.Channel.GetCallInvoker());
        var headers = agent("none");
        using var invites = broker.WatchSessionRequests(new WatchSessionRequestsRequest
        {
            ComputerId = computerId, AgentToken = headers.GetValue("agent-token")!,
        });
        var sessions = new RemoteSessionClient(console.Channel, console.Session);
        // Invites reach only a watch already in place: ask for sessions until one arrives.
        var first = invites.ResponseStream.MoveNext(CancellationToken.None);
        while (await Task.WhenAny(first, Task.Delay(200)) != first)
            await sessions.RequestSessionAsync(computerId, "terminal");
        Assert.True(await first);

        var listing = new FileTransferClient(console.Channel, sessions).ListDirectoryAsync(computerId, @"C:\Users");
        SessionInvite invite;
        do invite = await NextAsync(invites.ResponseStream);
        while (invite.SessionType != "file_transfer");
        using var agentSide = new FileTransferService.FileTransferServiceClient(console.Channel.GetCallInvoker())
            .PublishFileOps(agent(invite.SessionToken));
        Assert.Equal(@"C:\Users", (await NextAsync(agentSide.ResponseStream)).ListDirectory.Path);
        await agentSide.RequestStream.WriteAsync(new FileOpResult
        {
            DirectoryListing = new DirectoryListing
            {
                Path = @"C:\Users",
                Entries = { new FileEntry { Name = "Public", IsDirectory = true, ModifiedUnixMs = 1_700_000_000_000 } },
            },
        });

        var result = await listing.WaitAsync(Patience);
        Assert.Equal(new FileEntryData("Public", true, 0, DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000)),
            Assert.Single(result.Entries));
    }

    [Fact]
    public async Task A_voice_call_ends_on_the_console_when_the_agent_hangs_up()
    {
        var (console, computerId, agent) = await ComputerAsync("pc-voice");
        var token = await new RemoteSessionClient(console.Channel, console.Session).RequestSessionAsync(computerId, "voice_call");
        var ended = new TaskCompletionSource();

        await using var call = new VoiceCallClient(console.Channel).StartCall(token);
        call.Ended += () => ended.TrySetResult();
        using var agentSide = new VoiceCallService.VoiceCallServiceClient(console.Channel.GetCallInvoker()).PublishAudio(agent(token));
        await agentSide.RequestStream.WriteAsync(new AudioChunk { PcmData = ByteString.CopyFrom(new byte[640]), SampleRate = 16000, Channels = 1 });
        await agentSide.RequestStream.CompleteAsync();

        await ended.Task.WaitAsync(Patience);
    }

    [Fact]
    public async Task Hanging_up_a_voice_call_ends_it_for_the_agent()
    {
        var (console, computerId, agent) = await ComputerAsync("pc-hangup");
        var token = await new RemoteSessionClient(console.Channel, console.Session).RequestSessionAsync(computerId, "voice_call");
        var endings = 0;

        var call = new VoiceCallClient(console.Channel).StartCall(token);
        call.Ended += () => endings++;
        using var agentSide = new VoiceCallService.VoiceCallServiceClient(console.Channel.GetCallInvoker()).PublishAudio(agent(token));
        await agentSide.RequestStream.WriteAsync(new AudioChunk { PcmData = ByteString.CopyFrom(new byte[640]), SampleRate = 16000, Channels = 1 });
        await call.DisposeAsync();

        // The agent's stream closes, or fails once its relay is gone; the console reports no ending of its own.
        async Task ClosedAsync()
        {
            try { while (await agentSide.ResponseStream.MoveNext(CancellationToken.None)) { } }
            catch (RpcException) { }
        }
        await ClosedAsync().WaitAsync(Patience);
        Assert.Equal(0, endings);
    }
}
