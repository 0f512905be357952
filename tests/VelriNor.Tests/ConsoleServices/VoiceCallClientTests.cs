using System.Threading.Channels;
using Google.Protobuf;
using Grpc.Core;
using VelriNor.Console.Services;
using VelriNor.Shared.Contracts.Grpc;

namespace VelriNor.Tests.ConsoleServices;

/// <summary>The console side of a voice call over a stand-in duplex stream. Audio devices need the
/// Windows audio API, so off Windows the call runs without them.</summary>
public class VoiceCallClientTests
{
    private sealed class Relay : CallInvoker, IServerChannelProvider
    {
        public Channel<AudioChunk> ToConsole { get; } = Channel.CreateUnbounded<AudioChunk>();
        public bool RequestCompleted { get; private set; }
        public Metadata? Headers { get; private set; }

        public CallInvoker GetCallInvoker() => this;
        public HttpClient CreateHttpClient() => throw new NotSupportedException();
        public string? TakeUnpinnedServerPin() => null;

        private sealed class Reader(ChannelReader<AudioChunk> reader) : IAsyncStreamReader<AudioChunk>
        {
            public AudioChunk Current { get; private set; } = null!;
            public async Task<bool> MoveNext(CancellationToken ct)
            {
                if (!await reader.WaitToReadAsync(ct)) return false;
                Current = await reader.ReadAsync(ct);
                return true;
            }
        }

        private sealed class Writer(Relay relay) : IClientStreamWriter<AudioChunk>
        {
            public WriteOptions? WriteOptions { get; set; }
            public Task WriteAsync(AudioChunk message) => Task.CompletedTask;
            public Task CompleteAsync() { relay.RequestCompleted = true; relay.ToConsole.Writer.TryComplete(); return Task.CompletedTask; }
        }

        public override AsyncDuplexStreamingCall<TRequest, TResponse> AsyncDuplexStreamingCall<TRequest, TResponse>(
            Method<TRequest, TResponse> method, string? host, CallOptions options)
        {
            Headers = options.Headers;
            return new AsyncDuplexStreamingCall<TRequest, TResponse>(
                (IClientStreamWriter<TRequest>)(object)new Writer(this),
                (IAsyncStreamReader<TResponse>)(object)new Reader(ToConsole.Reader),
                Task.FromResult(new Metadata()), () => Status.DefaultSuccess, () => [], () => { });
        }

        public override TResponse BlockingUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options, TRequest request) => throw new NotSupportedException();
        public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options, TRequest request) => throw new NotSupportedException();
        public override AsyncServerStreamingCall<TResponse> AsyncServerStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options, TRequest request) => throw new NotSupportedException();
        public override AsyncClientStreamingCall<TRequest, TResponse> AsyncClientStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options) => throw new NotSupportedException();
    }

    [Fact]
    public async Task A_call_ended_by_the_other_side_reports_ended_once()
    {
        var relay = new Relay();
        var ended = new TaskCompletionSource();
        var endings = 0;

        await using var call = new VoiceCallClient(relay).StartCall("token-1");
        call.Ended += () => { endings++; ended.TrySetResult(); };
        relay.ToConsole.Writer.TryWrite(new AudioChunk { PcmData = ByteString.CopyFrom(new byte[640]), SampleRate = 16000, Channels = 1 });
        relay.ToConsole.Writer.TryComplete();

        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(1, endings);
        Assert.Equal("token-1", relay.Headers?.GetValue("session-token"));
        if (!OperatingSystem.IsWindows())
            Assert.False(call.HasMicrophone);
    }

    [Fact]
    public async Task Hanging_up_closes_the_stream_without_reporting_an_ending()
    {
        var relay = new Relay();
        var endings = 0;

        var call = new VoiceCallClient(relay).StartCall("token-2");
        call.Ended += () => endings++;
        await call.DisposeAsync();

        Assert.True(relay.RequestCompleted);
        Assert.Equal(0, endings);
    }
}
