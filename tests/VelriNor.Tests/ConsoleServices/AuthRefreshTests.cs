using System.Text;
using Grpc.Core;
using Grpc.Core.Interceptors;
using VelriNor.Console.Services;

namespace VelriNor.Tests.ConsoleServices;

/// <summary>Keeping the console signed in: <see cref="AuthTokenManager"/> refreshing ahead of expiry and
/// <see cref="AuthRetryInterceptor"/> replaying a call refused as Unauthenticated.</summary>
public class AuthRefreshTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 20, 0, 0, TimeSpan.Zero);

    private sealed class Clock : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class RefreshClient(Exception? failure = null) : IAuthRefreshClient
    {
        public int Calls { get; private set; }

        public Task<AuthTokens> RefreshAsync(string refreshToken, CancellationToken ct = default)
        {
            Calls++;
            return failure is null
                ? Task.FromResult(new AuthTokens("fresh", "refresh-2", Now.AddMinutes(15), "Admin"))
                : Task.FromException<AuthTokens>(failure);
        }
    }

    private static (SessionState Session, AuthTokenManager Tokens, RefreshClient Refresh) SignedIn(
        TimeSpan left, Exception? refreshFailure = null)
    {
        var session = new SessionState();
        session.SetSession("stale", "refresh-1", Now + left, "Admin");
        var refresh = new RefreshClient(refreshFailure);
        return (session, new AuthTokenManager(session, () => refresh, new Clock()), refresh);
    }

    [Theory]
    [InlineData(10, "stale", 0)]   // well before expiry: the token is used as it is
    [InlineData(1, "fresh", 1)]    // inside the refresh window: renewed first
    [InlineData(-5, "fresh", 1)]   // already expired: renewed
    public async Task The_access_token_is_renewed_shortly_before_it_expires(int minutesLeft, string expected, int refreshes)
    {
        var (session, tokens, refresh) = SignedIn(TimeSpan.FromMinutes(minutesLeft));

        Assert.Equal(expected, await tokens.GetAccessTokenAsync());
        Assert.Equal(refreshes, refresh.Calls);
        Assert.Equal(expected, session.AccessToken);
    }

    [Theory]
    [InlineData(1, StatusCode.Unavailable, "stale")]      // a blip while the token still works: keep it
    [InlineData(-1, StatusCode.Unavailable, null)]        // a blip after it expired: signed out
    [InlineData(1, StatusCode.Unauthenticated, null)]     // the refresh token is dead: signed out
    public async Task A_failed_refresh_ends_the_session_unless_the_token_still_works(
        int minutesLeft, StatusCode failure, string? expected)
    {
        var (session, tokens, _) = SignedIn(TimeSpan.FromMinutes(minutesLeft), new RpcException(new Status(failure, "")));
        var expired = 0;
        tokens.SessionExpired += () => expired++;

        Assert.Equal(expected, await tokens.GetAccessTokenAsync());
        Assert.Equal(expected is null ? 1 : 0, expired);
        Assert.Equal(expected is not null, session.IsAuthenticated);
    }

    /// <summary>Answers Unauthenticated to calls made while the session holds the stale token.</summary>
    private sealed class Server(SessionState session) : CallInvoker
    {
        public List<string?> Calls { get; } = [];

        public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(
            Method<TRequest, TResponse> method, string? host, CallOptions options, TRequest request)
        {
            var token = session.AccessToken;
            Calls.Add(token);
            var response = token == "stale"
                ? Task.FromException<TResponse>(new RpcException(new Status(StatusCode.Unauthenticated, "expired")))
                : Task.FromResult((TResponse)(object)("ok:" + token));
            return new AsyncUnaryCall<TResponse>(response, Task.FromResult(new Metadata()),
                () => Status.DefaultSuccess, () => [], () => { });
        }

        public override TResponse BlockingUnaryCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options, TRequest request) => throw new NotSupportedException();
        public override AsyncServerStreamingCall<TResponse> AsyncServerStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options, TRequest request) => throw new NotSupportedException();
        public override AsyncClientStreamingCall<TRequest, TResponse> AsyncClientStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options) => throw new NotSupportedException();
        public override AsyncDuplexStreamingCall<TRequest, TResponse> AsyncDuplexStreamingCall<TRequest, TResponse>(Method<TRequest, TResponse> method, string? host, CallOptions options) => throw new NotSupportedException();
    }

    private static Method<string, string> Rpc(string service)
    {
        var text = Marshallers.Create(Encoding.UTF8.GetBytes, b => Encoding.UTF8.GetString(b));
        return new Method<string, string>(MethodType.Unary, service, "Call", text, text);
    }

    [Fact]
    public async Task A_call_refused_as_unauthenticated_is_replayed_once_with_the_refreshed_token()
    {
        var (session, tokens, refresh) = SignedIn(TimeSpan.FromMinutes(10));
        var server = new Server(session);
        var invoker = server.Intercept(new AuthRetryInterceptor(tokens, session));

        var answer = await invoker.AsyncUnaryCall(Rpc("velrinor.v1.AlertService"), null, new CallOptions(), "request");

        Assert.Equal("ok:fresh", answer);
        Assert.Equal(["stale", "fresh"], server.Calls);
        Assert.Equal(1, refresh.Calls);
    }

    [Theory]
    [InlineData("velrinor.v1.AlertService", true)]   // refresh refused: the session ends, the refusal stands
    [InlineData("velrinor.v1.AuthService", false)]   // sign-in calls are never retried
    public async Task Without_a_refresh_the_unauthenticated_refusal_reaches_the_caller(string service, bool refreshTried)
    {
        var (session, tokens, refresh) = SignedIn(TimeSpan.FromMinutes(10),
            new RpcException(new Status(StatusCode.Unauthenticated, "refresh token revoked")));
        var server = new Server(session);
        var invoker = server.Intercept(new AuthRetryInterceptor(tokens, session));

        var refused = await Assert.ThrowsAsync<RpcException>(async () =>
            await invoker.AsyncUnaryCall(Rpc(service), null, new CallOptions(), "request"));

        Assert.Equal(StatusCode.Unauthenticated, refused.StatusCode);
        Assert.Single(server.Calls);
        Assert.Equal(refreshTried ? 1 : 0, refresh.Calls);
        Assert.Equal(!refreshTried, session.IsAuthenticated);
    }
}
