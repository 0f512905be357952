using Google.Protobuf;
using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Console.ViewModels.Sessions;
using VelriNor.Shared.Contracts.Grpc;
using VelriNor.Tests.ConsoleServices;

namespace VelriNor.Tests.ConsoleViewModels.Sessions;

/// <summary>The voice call window's view model through the server's relay, with the computer's half played here.</summary>
[Collection(ConsoleServerCollection.Name)]
public class VoiceCallViewModelTests(ConsoleServerHost server)
{
    /// <summary>The console's call client, keeping the call it started.</summary>
    private sealed class Calls(IVoiceCallClient inner) : IVoiceCallClient
    {
        /// <summary>
        /// The call the window started, kept so the tests can read its mute state.
        /// </summary>
        public IVoiceCall? Started { get; private set; }
        public IVoiceCall StartCall(string sessionToken, CancellationToken ct = default) => Started = inner.StartCall(sessionToken, ct);
    }

    private sealed record Call(SessionAgent Agent, Calls Calls, VoiceCallViewModel Window, Task Running,
        AsyncDuplexStreamingCall<AudioChunk, AudioChunk> Audio) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await Window.DisposeAsync();
            Audio.Dispose();
            Agent.Dispose();
        }
    }

    /// <summary>
    /// Starts a call window and joins the computer's audio side through a voice_call invite.
    /// </summary>
    private async Task<Call> RingAsync(string hostname)
    {
        var agent = await SessionAgent.StartAsync(server, hostname);
        var calls = new Calls(new VoiceCallClient(agent.Console.Channel));
        var window = new VoiceCallViewModel(new RemoteSessionClient(agent.Console.Channel, agent.Console.Session), calls,
            agent.ComputerId, hostname);
        // Not awaited: StartAsync lasts as long as the call.
        var running = window.StartAsync();
        var audio = new VoiceCallService.VoiceCallServiceClient(agent.Calls).PublishAudio(agent.Headers(await agent.InviteAsync("voice_call")));
        // 640 zero bytes, silent audio, so the computer's side has sent audio before a test
        // starts.
        await audio.RequestStream.WriteAsync(new AudioChunk { PcmData = ByteString.CopyFrom(new byte[640]), SampleRate = 16000, Channels = 1 });
        return new Call(agent, calls, window, running, audio);
    }

    [Fact]
    public async Task A_call_counts_its_length_and_shows_when_the_computer_hangs_up()
    {
        await using var call = await RingAsync("pc-vc-length");

        await SessionAgent.UntilAsync(() => call.Window.DurationText != "00:00");
        Assert.Matches(@"^\d\d:\d\d$", call.Window.DurationText);
        // Completing the audio stream is how the computer hangs up.
        await call.Audio.RequestStream.CompleteAsync();

        await call.Running.WaitAsync(SessionAgent.Patience);
        Assert.Equal("Call ended.", call.Window.StatusText);
    }

    [Fact]
    public async Task Mute_silences_the_call_and_unmute_restores_it()
    {
        await using var call = await RingAsync("pc-vc-mute");
        // The window creates the call asynchronously, so wait until it exists.
        await SessionAgent.UntilAsync(() => call.Calls.Started is not null);

        call.Window.ToggleMuteCommand.Execute(null);
        Assert.True(call.Calls.Started!.IsMuted);
        call.Window.ToggleMuteCommand.Execute(null);
        Assert.False(call.Calls.Started.IsMuted);
    }

    [Fact]
    public async Task Hanging_up_ends_the_call_for_the_computer()
    {
        await using var call = await RingAsync("pc-vc-hangup");
        // Hang up once the call is placed ("Calling…" gone): closed before that, the console never joins and the
        // relay waits for it.
        await SessionAgent.UntilAsync(() => call.Window.StatusText != "Calling…");

        await call.Window.DisposeAsync();

        await call.Running.WaitAsync(SessionAgent.Patience);
        async Task ClosedAsync()
        {
            // A stream that ends, or one that fails with RpcException, both count as closed.
            try { while (await call.Audio.ResponseStream.MoveNext(CancellationToken.None)) { } }
            catch (RpcException) { }
        }
        await ClosedAsync().WaitAsync(SessionAgent.Patience);
    }
}
