using Grpc.Core;

namespace VelriNor.Console.Services;

/// <summary>
/// Keeps the console session's access token fresh using the stored refresh
/// token. Proactive refresh (<see cref="RefreshAhead"/> before expiry) on
/// <see cref="GetAccessTokenAsync"/>, plus a reactive hook a call site can use
/// when a request comes back Unauthenticated mid-use. A refresh that fails
/// outright ends the session, while a transient failure during a proactive
/// refresh just leaves the still-valid token in place to try again later.
/// </summary>
public interface IAuthTokenManager
{
    /// <summary>Fires when the session can no longer be refreshed.</summary>
    event Action? SessionExpired;

    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns true when the token was rotated, by this call or by another caller while this one
    /// waited. Returns false when there is no session or the refresh failed.
    /// </summary>
    Task<bool> RefreshAsync(string staleAccessToken, CancellationToken ct = default);
}

public class AuthTokenManager : IAuthTokenManager
{
    /// <summary>
    /// With a two-minute margin, a token with 90 seconds left is refreshed on the next
    /// GetAccessTokenAsync, and one with 3 minutes left is returned as is.
    /// </summary>
    public static readonly TimeSpan RefreshAhead = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RefreshTimeout = TimeSpan.FromSeconds(15);

    private readonly ISessionState _session;
    // Resolved on each refresh attempt rather than at construction.
    private readonly Func<IAuthRefreshClient> _refreshClient;

    /// <summary>
    /// Injectable clock so proactive-refresh timing is testable without a real
    /// token's wall-clock lifetime.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>
    /// Single permit, so at most one refresh RPC runs at a time. Queued callers then see the
    /// rotated token and skip their own refresh.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public event Action? SessionExpired;

    public AuthTokenManager(
        ISessionState session,
        Func<IAuthRefreshClient> refreshClient,
        TimeProvider? timeProvider = null)
    {
        _session = session;
        _refreshClient = refreshClient;
        _time = timeProvider ?? TimeProvider.System;
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        var stale = _session.AccessToken;
        if (stale is null)
        {
            return null;
        }
        // A token that has already expired gives a negative difference, so it always goes to
        // refresh.
        if (_session.AccessTokenExpiresAt - _time.GetUtcNow() > RefreshAhead)
        {
            return stale;
        }
        await RefreshCoreAsync(stale, proactive: true, ct);
        // Read again after the refresh. This may be the new token, the unchanged token after a
        // transient failure, or null once Expire cleared the session.
        return _session.AccessToken;
    }

    public Task<bool> RefreshAsync(string staleAccessToken, CancellationToken ct = default)
        => RefreshCoreAsync(staleAccessToken, proactive: false, ct);

    private async Task<bool> RefreshCoreAsync(string staleAccessToken, bool proactive, CancellationToken ct)
    {
        // The wait is outside the try. A cancelled wait never took the permit, so finally must not
        // release it.
        await _refreshLock.WaitAsync(ct);
        try
        {
            var current = _session.AccessToken;
            if (current is null)
            {
                return false;
            }
            if (current != staleAccessToken)
            {
                // Another caller refreshed while we waited for the lock.
                return true;
            }
            var refreshToken = _session.RefreshToken;
            if (string.IsNullOrEmpty(refreshToken))
            {
                // No refresh token to rotate with — the session cannot
                // continue once the access token lapses.
                Expire();
                return false;
            }
            try
            {
                // Only this local timeout bounds the RPC. The caller's ct is not passed on, so
                // cancelling it after the lock is taken does not abort the refresh.
                using var timeout = new CancellationTokenSource(RefreshTimeout);
                var tokens = await _refreshClient().RefreshAsync(refreshToken, timeout.Token);
                // Stores the rotated refresh token as well; the old one is not used again here.
                _session.SetSession(tokens.AccessToken, tokens.RefreshToken, tokens.AccessTokenExpiresAt, tokens.DisplayName);
                return true;
            }
            catch (Exception ex) when (proactive && IsTransient(ex) && _session.AccessTokenExpiresAt > _time.GetUtcNow())
            {
                // Proactive refresh blipped (cancelled, deadline, unavailable,
                // or our own local timeout) but the current token is still
                // usable: keep it and retry on the next call. Once it has
                // expired, the failure falls through to Expire() below.
                return false;
            }
            catch (Exception)
            {
                // Any failure on the reactive path, and any non-transient or post-expiry failure
                // on the proactive path, ends the session.
                Expire();
                return false;
            }
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Whether a refresh failure leaves open the possibility of retrying later
    /// rather than meaning the refresh token itself is dead.
    /// </summary>
    private static bool IsTransient(Exception ex)
        => ex is OperationCanceledException
            || ex is RpcException { StatusCode: StatusCode.Cancelled or StatusCode.DeadlineExceeded or StatusCode.Unavailable };

    private void Expire()
    {
        // The session is cleared before handlers run, so they and later callers see AccessToken as
        // null.
        _session.Clear();
        SessionExpired?.Invoke();
    }
}
