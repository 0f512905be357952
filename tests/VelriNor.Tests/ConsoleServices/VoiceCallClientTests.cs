using Google.Protobuf;
using VelriNor.Console.Services;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Tests.ConsoleServices;

/// <summary>The console side of a voice call over a stand-in duplex stream. Audio devices need the
/// Windows audio API, so off Windows the call runs without them.</summary>
public class VoiceCallClientTests
{
    [Fact]
    public async Task A_call_ended_by_the_other_side_reports_ended_once()
    {
        var relay = new DuplexRelay();
        var ended = new TaskCompletionSource();
        var endings = 0;

        await using var call = new VoiceCallClient(relay).StartCall("token-1");
        call.Ended += () => { endings++; ended.TrySetResult(); };
        relay.ToClient.Writer.TryWrite(new AudioChunk { PcmData = ByteString.CopyFrom(new byte[640]), SampleRate = 16000, Channels = 1 });
        relay.ToClient.Writer.TryComplete();

        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(1, endings);
        Assert.Equal("/velrinor.v1.VoiceCallService/StreamAudio", relay.Method);
        Assert.Equal("token-1", relay.Headers?.GetValue("session-token"));
        if (!OperatingSystem.IsWindows())
            Assert.False(call.HasMicrophone);
    }

    [Fact]
    public async Task Hanging_up_closes_the_stream_without_reporting_an_ending()
    {
        var relay = new DuplexRelay();
        var endings = 0;

        var call = new VoiceCallClient(relay).StartCall("token-2");
        call.Ended += () => endings++;
        await call.DisposeAsync();

        Assert.True(relay.RequestCompleted);
        Assert.Equal(0, endings);
    }
}
