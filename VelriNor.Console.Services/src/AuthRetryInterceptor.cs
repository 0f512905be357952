namespace VelriNor.Console.Services;

using System.Runtime.CompilerServices;

using Grpc.Core;
using Grpc.Core.Interceptors;

/// <summary>
/// Session-refresh interceptor on the operator-console channel. The console
/// holds a short-lived access token with a stored refresh handle; this wraps
/// every data RPC and, on an Unauthenticated status, trades the refresh
/// handle for a fresh token and replays the call once — the operator stays
/// logged in until the refresh handle itself expires.
/// </summary>
internal sealed class AuthRetryInterceptor : Interceptor
{
    private readonly IAuthTokenManager tokens;
    private readonly ISessionState session;

    public AuthRetryInterceptor(IAuthTokenManager tokens, ISessionState session)
    {
        this.tokens = tokens;
        this.session = session;
    }

    public override AsyncUnaryCall<TResponse> AsyncUnaryCall<TRequest, TResponse>(
        TRequest request,
        ClientInterceptorContext<TRequest, TResponse> context,
        AsyncUnaryCallContinuation<TRequest, TResponse> continuation)
    {
        // Captured before the call goes out, so RefreshAsync receives the token this call was sent
        // with, not whatever the session holds by the time it fails.
        var tokenBefore = this.session.AccessToken;

        // Pre-login calls (no token) and the Auth service itself skip retry.
        if (tokenBefore == null || ServerChannelProvider.IsAuthService(context.Method.ServiceName))
        {
            return continuation(request, context);
        }

        // The first attempt starts at once. A second Unauthenticated from the replay is not
        // caught, so at most one refresh and one replay happen per call.
        var current = continuation(request, context);
        var response = RetryOnUnauthenticated();
        // The status, trailers and dispose lambdas read current when invoked, so after a replay
        // they refer to the retried call.
        return new AsyncUnaryCall<TResponse>(
            response,
            WaitForResponseAsync(response),
            () => current.GetStatus(),
            () => current.GetTrailers(),
            () => current.Dispose());

        async Task<TResponse> RetryOnUnauthenticated()
        {
            try
            {
                return await current.ResponseAsync.ConfigureAwait(false);
            }
            catch (RpcException rpc) when (rpc.StatusCode == StatusCode.Unauthenticated)
            {
                // If the refresh fails, the original Unauthenticated exception is rethrown
                // unchanged.
                if (!await this.tokens.RefreshAsync(
                        tokenBefore,
                        context.Options.CancellationToken).ConfigureAwait(false))
                {
                    throw;
                }

                // The replay reuses the same request and context, so it shares the first attempt's
                // deadline and cancellation token.
                current.Dispose();
                current = continuation(request, context);
                return await current.ResponseAsync.ConfigureAwait(false);
            }
        }

        // The headers are read from whichever call finally answered, so the
        // response (including any retry) is awaited first.
        async Task<Metadata> WaitForResponseAsync(Task<TResponse> r)
        {
            try
            {
                await r.ConfigureAwait(false);
            }
            catch
            {
                // Callers observe the failure via ResponseAsync; this is only
                // the headers channel.
            }

            return await current.ResponseHeadersAsync.ConfigureAwait(false);
        }
    }
}
