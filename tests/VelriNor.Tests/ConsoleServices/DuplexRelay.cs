using System.Threading.Channels;
using Grpc.Core;
using VelriNor.Console.Services;

namespace VelriNor.Tests.ConsoleServices;

/// <summary>A stand-in server end for the clients' duplex streams: records what the client writes and the
/// headers it sends, and answers with whatever the test queues in <see cref="ToClient"/>.</summary>
internal sealed class DuplexRelay : CallInvoker, IServerChannelProvider
{
    /// <summary>
    /// Unbounded, so a test can queue responses before the client reads. Items are cast to the
    /// response type on read, so a wrongly typed item throws there.
    /// </summary>
    public Channel<object> ToClient { get; } = Channel.CreateUnbounded<object>();
    public List<object> Written { get; } = [];
    public bool RequestCompleted { get; private set; }
    public Metadata? Headers { get; private set; }
    public string? Method { get; private set; }

    /// <summary>
    /// The relay is both channel provider and invoker, so a client built on it routes every call
    /// here.
    /// </summary>
    public CallInvoker GetCallInvoker() => this;
    public HttpClient CreateHttpClient() => throw new NotSupportedException();
    /// <summary>
    /// No pin is ever reported as untrusted.
    /// </summary>
    public string? TakeUnpinnedServerPin() => null;

    private sealed class Reader<T>(ChannelReader<object> reader) : IAsyncStreamReader<T>
    {
        public T Current { get; private set; } = default!;

        public async Task<bool> MoveNext(CancellationToken ct)
        {
            // False once ToClient is completed and drained, which ends the client's read loop.
            if (!await reader.WaitToReadAsync(ct)) return false;
            Current = (T)await reader.ReadAsync(ct);
            return true;
        }
    }

    private sealed class Writer<T>(DuplexRelay relay) : IClientStreamWriter<T>
    {
        public WriteOptions? WriteOptions { get; set; }

        public Task WriteAsync(T message)
        {
            // Locked because client writes may come from more than one task.
            lock (relay.Written) relay.Written.Add(message!);
            return Task.CompletedTask;
        }

        public Task CompleteAsync()
        {
            // Completing the request side also completes ToClient. A reader still finishes any
            // items already queued, then ends.
            relay.RequestCompleted = true;
            relay.ToClient.Writer.TryComplete();
            return Task.CompletedTask;
        }
    }

    public override AsyncDuplexStreamingCall<TRequest, TResponse> AsyncDuplexStreamingCall<TRequest, TResponse>(
        Method<TRequest, TResponse> method, string? host, CallOptions options)
    {
        // Each duplex call overwrites these, so only the latest call's method and headers are
        // kept.
        Method = method.FullName;
        Headers = options.Headers;
        // Empty response headers and trailers, success status, and a dispose action that does
        // nothing.
        return new AsyncDuplexStreamingCall<TRequest, TResponse>(new Writer<TRequest>(this),
            new Reader<TResponse>(ToClient.Reader), Task.FromResult(new Metadata()), () => Status.DefaultSuccess, () => [], () => { });
    }

    /// <summary>
    /// Only duplex calls are served. Every other call shape throws.
    /// </summary>
    public override TResponse BlockingUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options, TRequest request) => throw new NotSupportedException();
    public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options, TRequest request) => throw new NotSupportedException();
    public override AsyncServerStreamingCall<TResponse> AsyncServerStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options, TRequest request) => throw new NotSupportedException();
    public override AsyncClientStreamingCall<TRequest, TResponse> AsyncClientStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options) => throw new NotSupportedException();
}
