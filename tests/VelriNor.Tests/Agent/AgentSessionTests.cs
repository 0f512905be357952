using System.Security.Cryptography;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VelriNor.Console.Services;
using VelriNor.Server.Application.VoiceCalls;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.ConsoleServices;

namespace VelriNor.Tests.Agent;

/// <summary>
/// The agent's remote sessions and thumbnails: the real agent (AgentHost) under a stored computer's identity, with
/// its desktop stand-in (on no console), against the console test host, driven by the console's own session clients.
/// AgentInstaller.ConfigDir is one folder for the whole process, so these run in AgentStartTests' collection.
/// </summary>
[Collection(AgentStartTests.Collection)]
public sealed class AgentSessionTests(ConsoleServerHost server) : IClassFixture<ConsoleServerHost>, IDisposable
{
    /// <summary>
    /// Each awaited frame, thumbnail or event gets at most 15 s.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);
    private readonly AgentRun _agent = new(server);

    public void Dispose() => _agent.Dispose();

    private sealed record Agent(IHost Host, ConsoleServerHost.Operator Console, string ComputerId) : IAsyncDisposable
    {
        /// <summary>
        /// A new client is made on each access.
        /// </summary>
        public RemoteSessionClient Sessions => new(Console.Channel, Console.Session);

        /// <summary>
        /// The agent host is stopped before it is disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
        }
    }

    /// <summary>The agent started with its session watch in place (invites reach only a watch already open: a terminal
    /// session, which the agent only logs, is asked for until one is logged), and a signed-in console.</summary>
    private async Task<Agent> StartAsync(string hostname)
    {
        var id = await _agent.AddComputerAsync(hostname);
        var agent = new Agent(_agent.Start(), await server.Connect().SignedInAsync(), id);
        // The session request is repeated on each poll, because an invite sent before the watch
        // opens is lost.
        await _agent.UntilAsync(() => _agent.Logged("A terminal session"), meanwhile: () => agent.Sessions.RequestSessionAsync(agent.ComputerId, "terminal"));
        return agent;
    }

    private static async Task<T> NextAsync<T>(IAsyncEnumerator<T> items)
    {
        // The wait is bounded by Patience, and the end of the stream fails the test instead of
        // hanging.
        Assert.True(await items.MoveNextAsync().AsTask().WaitAsync(Patience));
        return items.Current;
    }

    [Fact]
    public async Task A_remote_session_shows_the_desktop_at_the_asked_size_its_frames_follow_the_input_and_actions_run()
    {
        await using var agent = await StartAsync("pc-agent-screen");
        await using var screen = agent.Sessions.OpenSession(await agent.Sessions.RequestSessionAsync(agent.ComputerId));
        await using var frames = screen.Frames.GetAsyncEnumerator();

        // Frames sent before the quality change may still be at the earlier width, so they are
        // skipped until one is 640 wide.
        await screen.SendQualityAsync(640, 50);
        ScreenFrameData frame;
        do frame = await NextAsync(frames);
        while (frame.Width != 640);
        // 640 × 360 keeps a 16:9 shape. 0xFF 0xD8 opens every JPEG.
        Assert.Equal((360, 0xFF, 0xD8), (frame.Height, frame.JpegData[0], frame.JpegData[1]));

        // Pressing at a quarter of the width and half the height must change the next frame.
        await screen.SendMouseAsync(0.25, 0.5, leftDown: true, leftUp: false, rightDown: false, rightUp: false, 0);
        var clicked = await NextAsync(frames);
        Assert.NotEqual(frame.JpegData, clicked.JpegData);
        // A key press must change the frame again.
        await screen.SendKeyboardAsync(0x41, keyDown: true);
        Assert.NotEqual(clicked.JpegData, (await NextAsync(frames)).JpegData);

        // Power and restriction actions run as the commands run them.
        await screen.SendPowerActionAsync(PowerActionKind.LockWorkstation);
        await screen.SendRestrictionActionAsync(RestrictionActionKind.DisableCtrlAltDel);
        // The lock succeeds, while the Ctrl+Alt+Del restriction is logged as failed with its
        // reason.
        await _agent.UntilAsync(() => _agent.Logged("LockWorkstation from the remote session done: Locked.")
            && _agent.Logged("DisableCtrlAltDel from the remote session failed: DisableCtrlAltDel is not carried out by this agent."));
    }

    [Fact]
    public async Task The_agent_pushes_a_thumbnail_of_its_desktop()
    {
        await using var agent = await StartAsync("pc-agent-thumbnail");
        // The thumbnail watch is cancelled after Patience if no thumbnail arrives.
        using var stop = new CancellationTokenSource(Patience);
        await using var thumbnails = new ThumbnailClient(agent.Console.Channel).WatchThumbnailAsync(agent.ComputerId, stop.Token).GetAsyncEnumerator();

        var jpeg = await NextAsync(thumbnails);
        Assert.Equal((0xFF, 0xD8), (jpeg[0], jpeg[1]));
    }

    [Fact]
    public async Task Files_are_listed_downloaded_and_uploaded_with_their_hashes()
    {
        await using var agent = await StartAsync("pc-agent-files");
        var files = new FileTransferClient(agent.Console.Channel, agent.Sessions);
        var content = RandomNumberGenerator.GetBytes(150_000);
        var report = Path.Combine(_agent.Dir, "report.bin");
        File.WriteAllBytes(report, content);

        // Listing the empty path gives the roots, named without the trailing separator, so "C:\"
        // is shown as "C:".
        Assert.Contains((await files.ListDirectoryAsync(agent.ComputerId, "")).Entries,
            e => e.IsDirectory && e.Name == Path.GetPathRoot(_agent.Dir)!.TrimEnd('\\'));
        var listed = Assert.Single((await files.ListDirectoryAsync(agent.ComputerId, _agent.Dir)).Entries, e => e.Name == "report.bin");
        Assert.Equal((false, 150_000), (listed.IsDirectory, listed.SizeBytes));

        // The console's client checks the download against the SHA-256 of its last chunk.
        using var downloaded = new MemoryStream();
        await files.DownloadFileAsync(agent.ComputerId, report, downloaded);
        Assert.Equal(content, downloaded.ToArray());

        var (succeeded, message) = await files.UploadFileAsync(agent.ComputerId, Path.Combine(_agent.Dir, "uploaded.bin"), new MemoryStream(content));
        Assert.True(succeeded, message);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(_agent.Dir, "uploaded.bin")));
    }

    [Fact]
    public async Task An_upload_with_a_wrong_hash_and_a_missing_path_are_refused_with_their_reason()
    {
        await using var agent = await StartAsync("pc-agent-refusals");
        var missing = Path.Combine(_agent.Dir, "missing");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new FileTransferClient(agent.Console.Channel, agent.Sessions).ListDirectoryAsync(agent.ComputerId, missing));
        Assert.Contains(missing, error.Message);

        // The raw gRPC client is used so the upload can carry a digest that is not the data's; the
        // console's client would send the right one.
        var token = await agent.Sessions.RequestSessionAsync(agent.ComputerId, "file_transfer");
        using var upload = new FileTransferService.FileTransferServiceClient(agent.Console.Channel.GetCallInvoker())
            .StreamFileOps(new Metadata { { "session-token", token } });
        await upload.RequestStream.WriteAsync(new FileOpRequest
        {
            UploadChunk = new UploadFileChunk { Path = Path.Combine(_agent.Dir, "tampered.bin"), Data = ByteString.CopyFrom(1, 2, 3), IsFinal = true, Sha256 = new string('0', 64) },
        });
        await upload.RequestStream.CompleteAsync();
        Assert.True(await upload.ResponseStream.MoveNext(CancellationToken.None).WaitAsync(Patience));
        Assert.False(upload.ResponseStream.Current.UploadAck.Succeeded);
        Assert.Contains("SHA-256", upload.ResponseStream.Current.UploadAck.Message);
        // Neither the refused upload nor the failed listing left a file beside the agent's own
        // two.
        Assert.Equal(["install.json", "state.json"], Directory.GetFiles(_agent.Dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task A_voice_call_is_hung_up_by_either_side()
    {
        await using var agent = await StartAsync("pc-agent-voice");
        var relays = server.Services.GetRequiredService<IVoiceCallRelayStore>();
        // Returns only once both sides have joined the relay, so each hang-up ends a live call.
        async Task<IVoiceCall> CallAsync()
        {
            var token = await agent.Sessions.RequestSessionAsync(agent.ComputerId, "voice_call");
            var call = new VoiceCallClient(agent.Console.Channel).StartCall(token);
            await _agent.UntilAsync(() => relays.TryGet(token, out var relay) && relay.AgentJoined && relay.ConsoleJoined);
            return call;
        }

        // This time the console hangs up first.
        await (await CallAsync()).DisposeAsync();
        await _agent.UntilLoggedAsync("The voice_call session ended.");

        var ended = new TaskCompletionSource();
        await using var call = await CallAsync();
        // Ended must fire on the console when the agent's stop hangs up.
        call.Ended += () => ended.TrySetResult();
        await agent.Host.StopAsync();
        await ended.Task.WaitAsync(Patience);
        // On its stop the agent hung up by completing its stream, and its session ended without a fault.
        Assert.Equal(2, _agent.CountLogged("The voice_call session ended."));
    }
}
