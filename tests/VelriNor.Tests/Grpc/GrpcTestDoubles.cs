using System.Security.Claims;
using System.Threading.Channels;
using Grpc.Core;
using Microsoft.AspNetCore.Http;

namespace VelriNor.Tests.Grpc;

/// <summary>A minimal ServerCallContext: method, request headers and the HttpContext (with its user) that
/// GetHttpContext() finds under UserState["__HttpContext"].</summary>
public sealed class TestCallContext : ServerCallContext
{
    private readonly Metadata _headers = new();
    private readonly Metadata _trailers = new();
    private readonly CancellationToken _ct;

    public TestCallContext(string method, ClaimsPrincipal? user = null, CancellationToken ct = default,
        params (string Key, string Value)[] headers)
    {
        MethodCore = method;
        _ct = ct;
        foreach (var (key, value) in headers) _headers.Add(key, value);
        // With no user given, an anonymous principal is used, so code reading the user never gets
        // null.
        UserState["__HttpContext"] = new DefaultHttpContext { User = user ?? new ClaimsPrincipal(new ClaimsIdentity()) };
    }

    /// <summary>
    /// Claims for tenant, subject and display name, plus one "permission" claim each. The "test"
    /// authentication type makes the identity authenticated.
    /// </summary>
    public static ClaimsPrincipal Operator(Guid tenantId, Guid userId, params string[] permissions)
    {
        var claims = new List<Claim> { new("tenant_id", tenantId.ToString()), new("sub", userId.ToString()), new("display_name", "Op") };
        claims.AddRange(permissions.Select(p => new Claim("permission", p)));
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "test"));
    }

    protected override string MethodCore { get; }
    protected override string HostCore => "localhost";
    protected override string PeerCore => "ipv4:127.0.0.1:5000";
    /// <summary>
    /// No deadline, so calls never time out.
    /// </summary>
    protected override DateTime DeadlineCore => DateTime.MaxValue;
    protected override Metadata RequestHeadersCore => _headers;
    protected override CancellationToken CancellationTokenCore => _ct;
    protected override Metadata ResponseTrailersCore => _trailers;
    protected override Status StatusCore { get; set; }
    protected override WriteOptions? WriteOptionsCore { get; set; }
    /// <summary>
    /// An empty auth context with no peer identity.
    /// </summary>
    protected override AuthContext AuthContextCore => new(null, new Dictionary<string, List<AuthProperty>>());
    protected override ContextPropagationToken CreatePropagationTokenCore(ContextPropagationOptions? options)
        => throw new NotSupportedException();
    protected override Task WriteResponseHeadersAsyncCore(Metadata responseHeaders) => Task.CompletedTask;
}

/// <summary>One side of a streamed call over a channel: the test writes what the service reads, and
/// reads what the service writes.</summary>
public sealed class TestStream<T> : IAsyncStreamReader<T>, IServerStreamWriter<T> where T : class
{
    /// <summary>
    /// Unbounded, so writes never wait for a reader and a test can queue messages before the
    /// service reads.
    /// </summary>
    private readonly Channel<T> _channel = Channel.CreateUnbounded<T>();

    public T Current { get; private set; } = null!;
    public WriteOptions? WriteOptions { get; set; }

    public async Task<bool> MoveNext(CancellationToken cancellationToken)
    {
        // Returns false once Complete has been called and every message is read, which ends the
        // service's read loop.
        if (!await _channel.Reader.WaitToReadAsync(cancellationToken)) return false;
        Current = await _channel.Reader.ReadAsync(cancellationToken);
        return true;
    }

    public Task WriteAsync(T message) => _channel.Writer.WriteAsync(message).AsTask();
    public Task WriteAsync(T message, CancellationToken cancellationToken) => _channel.Writer.WriteAsync(message, cancellationToken).AsTask();
    /// <summary>
    /// TryComplete makes a repeated Complete harmless.
    /// </summary>
    public void Complete() => _channel.Writer.TryComplete();

    /// <summary>The next message, or a timeout failure.</summary>
    public async Task<T> NextAsync()
    {
        // After 10 seconds a missing message fails the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await _channel.Reader.ReadAsync(timeout.Token);
    }
}
